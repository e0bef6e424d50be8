using System.Collections.Generic;
using UnityEngine;

namespace Valberex.Network
{
    /// <summary>An instance zone's anchor in the shared world: a dungeon layout is built at this position.</summary>
    public sealed class DungeonSlot : MonoBehaviour
    {
        /// <summary>A room cell's extent: 3×3 floor tiles plus the one-tile gap to the next cell.</summary>
        public const float RoomSize = 16f;

        [SerializeField]
        private int _index;

        private static readonly List<DungeonSlot> _all = new();

        public static IReadOnlyList<DungeonSlot> All => _all;

        public int Index => _index;

        public Vector3 Origin => transform.position;

        public static DungeonSlot Find(int index)
        {
            foreach (var s in _all)
                if (s != null && s._index == index) return s;
            return null;
        }

        private void OnEnable() => _all.Add(this);

        private void OnDisable() => _all.Remove(this);
    }
}
