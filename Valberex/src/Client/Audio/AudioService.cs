using UnityEngine;
using Valberex.Data;

namespace Valberex.Client.Audio
{
    /// <summary>
    /// Sound effects by key: the clip and its own volume come from the audio catalog, scaled by
    /// the player's master and effects volumes.
    /// </summary>
    public static class AudioService
    {
        private static readonly System.Random Rng = new System.Random();

        /// <summary>One hidden source, kept across scenes, plays every interface sound.</summary>
        private static AudioSource _ui;

        /// <summary>An interface sound, heard the same wherever the camera is.</summary>
        public static void Ui(string key)
        {
            (AudioClip clip, float volume) = Pick(key);
            if (clip == null) return;
            if (_ui == null)
            {
                var go = new GameObject("UI Audio") { hideFlags = HideFlags.HideAndDontSave };
                Object.DontDestroyOnLoad(go);
                _ui = go.AddComponent<AudioSource>();
                _ui.playOnAwake = false;
            }
            _ui.PlayOneShot(clip, volume);
        }

        /// <summary>A sound in the world, heard from where it happens.</summary>
        public static void At(string key, Vector3 position)
        {
            (AudioClip clip, float volume) = Pick(key);
            if (clip != null) AudioSource.PlayClipAtPoint(clip, position, volume);
        }

        /// <summary>No catalog or an unknown key gives no clip.</summary>
        private static (AudioClip, float) Pick(string key)
        {
            AudioCatalog catalog = AudioCatalog.Instance;
            if (catalog == null) return (null, 0f);
            (AudioClip clip, float volume) = catalog.Pick(key, Rng);
            return (clip, volume * GameSettings.Master * GameSettings.Effects);
        }
    }
}
