// Stand-in of the engine's audio: clips are named assets and sources take play calls; nothing is heard.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        AudioClip() { }
    }

    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;

        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
    }
}
