using System;
using UnityEngine;

namespace Valberex.Data
{
    /// <summary>One sound in <see cref="AudioCatalog"/>: the key the game plays it under and its clips.</summary>
    [Serializable]
    public sealed class SfxEntry
    {
        public string Key;
        public AudioClip[] Clips;

        [Range(0f, 1f)]
        public float Volume = 1f;
    }
}
