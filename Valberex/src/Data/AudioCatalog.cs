using System;
using System.Collections.Generic;
using UnityEngine;
using Valberex.Core;

namespace Valberex.Data
{
    /// <summary>
    /// The game's music and sound effects. Music has one slot per kind of place; sound
    /// effects are listed per key, each with its own clips and volume.
    /// </summary>
    [CreateAssetMenu(menuName = "Valberex/Audio Catalog")]
    public sealed class AudioCatalog : ScriptableObject
    {
        /// <summary>
        /// Cached after the first successful load; while the asset is missing this stays null and
        /// every access tries loading again.
        /// </summary>
        public const string ResourcePath = "AudioCatalog";

        // Music
        public AudioClip LoginMusic;
        public AudioClip TownMusic;
        public AudioClip FieldsMusic;
        public AudioClip WarMusic;
        public AudioClip DungeonMusic;

        [SerializeField] private List<SfxEntry> _sfx = new List<SfxEntry>();

        private Dictionary<string, SfxEntry> _byKey;

        private static AudioCatalog _instance;
        public static AudioCatalog Instance =>
            _instance != null ? _instance : _instance = Resources.Load<AudioCatalog>(ResourcePath);

        public void SetSfx(List<SfxEntry> entries)
        {
            // Dropping the cache makes the next Pick rebuild it from the new list.
            _sfx = entries;
            _byKey = null;
        }

        /// <summary>Random clip for the key, with the volume that goes with that key; null when silent.</summary>
        public (AudioClip Clip, float Volume) Pick(string key, System.Random rng)
        {
            if (_byKey == null)
            {
                // Built on the first Pick. Null entries and empty keys are skipped, and when a key
                // repeats the later entry wins.
                _byKey = new Dictionary<string, SfxEntry>();
                foreach (SfxEntry entry in _sfx)
                    if (entry != null && !string.IsNullOrEmpty(entry.Key))
                        _byKey[entry.Key] = entry;
            }

            // A null key makes the dictionary lookup throw; an unknown key or one with no clips
            // yields (null, 0).
            if (!_byKey.TryGetValue(key, out SfxEntry found) || found.Clips == null || found.Clips.Length == 0)
                return (null, 0f);
            return (found.Clips[rng.Next(found.Clips.Length)], found.Volume);
        }

        /// <summary>
        /// Every field biome shares the fields music; war and dungeon music go by zone in MusicFor.
        /// </summary>
        public AudioClip MusicForBiome(Biome biome) => FieldsMusic;

        /// <summary>
        /// Any zone id not listed, including 0 or negative ids, falls back to the login music.
        /// </summary>
        public AudioClip MusicFor(int zoneId) => zoneId switch
        {
            1 => TownMusic,
            2 or 5 => FieldsMusic,
            3 => WarMusic,
            4 => DungeonMusic,
            _ => LoginMusic
        };
    }
}
