using System.Collections.Generic;
using UnityEngine;
using Valberex.Core;

namespace Valberex.Network
{
    /// <summary>
    /// A fixed point that can warp a player to any other enabled waystone, gated by the destination's
    /// minimum level.
    /// </summary>
    public sealed class Waystone : MonoBehaviour
    {
        /// <summary>
        /// Default radius for Near; PlayerTravel uses its own larger range for using a stone.
        /// </summary>
        public const float UseRange = 4f;

        [SerializeField] private int _id;
        [SerializeField] private string _label = "";
        [SerializeField] private int _minLevel = 1;

        private static readonly List<Waystone> _all = new List<Waystone>();

        public static IReadOnlyList<Waystone> All => _all;
        public int Id => _id;
        public string Label => _label;
        public int MinLevel => _minLevel;

        /// <summary>Where a traveler arrives, a little in front of the stone so nobody spawns in it.</summary>
        public Vector3 Arrival => transform.position + transform.forward * 2.5f;

        private void OnEnable() => _all.Add(this);
        private void OnDisable() => _all.Remove(this);

        /// <summary>
        /// Linear search of enabled stones; with duplicate ids the first registered wins, and a
        /// disabled stone is not found.
        /// </summary>
        public static Waystone Find(int id)
        {
            foreach (Waystone stone in _all)
            {
                if (stone._id == id)
                {
                    return stone;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first stone within range, not the nearest.
        /// </summary>
        public static Waystone Near(Vector3 position, float range = UseRange)
        {
            foreach (Waystone stone in _all)
            {
                if (Geometry.HorizontalDistance(stone.transform.position, position) <= range)
                {
                    return stone;
                }
            }

            return null;
        }
    }
}
