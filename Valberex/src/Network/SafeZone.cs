using System.Collections.Generic;
using UnityEngine;
using Valberex.Core;

namespace Valberex.Network
{
    /// <summary>
    /// A circular pocket of PvP-safe ground inside an otherwise hostile zone (the arena inside the war field).
    /// </summary>
    public sealed class SafeZone : MonoBehaviour
    {
        [SerializeField] private float _radius = 27f;

        private static readonly List<SafeZone> _all = new List<SafeZone>();

        private void OnEnable() => _all.Add(this);
        private void OnDisable() => _all.Remove(this);

        /// <summary>
        /// True if the position lies within the horizontal radius of any enabled safe zone; false
        /// when none are enabled.
        /// </summary>
        public static bool Contains(Vector3 position)
        {
            foreach (SafeZone zone in _all)
            {
                // Inclusive bound: a point exactly on the radius counts as safe.
                if (Geometry.HorizontalDistance(zone.transform.position, position) <= zone._radius)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
