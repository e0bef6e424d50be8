using System.Collections.Generic;
using UnityEngine;
using Valberex.Shared;

namespace Valberex.Network
{
    /// <summary>
    /// A free teleport from a spot to its destination (towers of Ari Kale, the war gate, the dungeon).
    /// The cross-map ones depend on the player's alliance; everything is server-side, mobs ignore them.
    /// </summary>
    public sealed class Portal : MonoBehaviour
    {
        /// <summary>
        /// Compared against the horizontal distance by PlayerTravel, so height differences do not
        /// matter.
        /// </summary>
        public const float TriggerRadius = 2.2f;

        [SerializeField] private string _label = "";
        [SerializeField] private Transform _destination;
        [SerializeField] private Transform _destinationAllianceA;
        [SerializeField] private Transform _destinationAllianceB;
        [SerializeField] private int _minLevel;

        private static readonly List<Portal> _all = new List<Portal>();

        public static IReadOnlyList<Portal> All => _all;
        public string Label => _label;
        public int MinLevel => _minLevel;

        /// <summary>
        /// The static registry holds only enabled portals; disabling one takes it out of the travel
        /// scan.
        /// </summary>
        private void OnEnable() => _all.Add(this);
        private void OnDisable() => _all.Remove(this);

        public Vector3 DestinationFor(Nation nation)
        {
            // AllianceB uses its own point, every other nation the A point; if the chosen point is
            // unset the shared _destination is used, which must then be assigned.
            Transform point = nation == Nation.AllianceB ? _destinationAllianceB : _destinationAllianceA;
            if (point == null)
            {
                point = _destination;
            }

            return point.position;
        }
    }
}
