/*
 * Keeps a static list of enabled zones, each a rectangle on the XZ plane centred on its transform.
 * It answers four queries: which zone holds a position, which zone has a given id, whether a
 * position is PvP, and where a nation's dead respawn. Lookups scan the list in enable order and
 * return the first match, so where two rectangles overlap, the zone enabled first wins.
 */
using System.Collections.Generic;
using UnityEngine;
using Valberex.Shared;

namespace Valberex.Network
{
    /// <summary>
    /// An axis-aligned, optionally PvP-flagged ground region, authored as a scene object. The zone under a
    /// position can be looked up, and each zone knows where its dead come back.
    /// </summary>
    public sealed class Zone : MonoBehaviour
    {
        /// <summary>
        /// Values compared against _id; Underground checks for MezarId.
        /// </summary>
        public const int TownId = 1;
        public const int FieldsId = 2;
        public const int WarId = 3;
        public const int MezarId = 4;
        public const int ForestId = 5;

        [SerializeField] private int _id;
        [SerializeField] private string _displayName = "";
        [SerializeField] private string _subtitle = "";
        [SerializeField] private bool _pvp;
        [Tooltip("Where the dead of this zone come back (shared), unless a per-alliance point is set.")]
        [SerializeField] private Transform _respawn;
        [SerializeField] private Transform _respawnAllianceA;
        [SerializeField] private Transform _respawnAllianceB;
        /// <summary>
        /// Half-size on world X (x) and world Z (y); the default covers 400 by 400 units.
        /// </summary>
        [SerializeField] private Vector2 _halfExtents = new Vector2(200, 200);

        private static readonly List<Zone> _all = new List<Zone>();

        public static IReadOnlyList<Zone> All => _all;

        public int Id => _id;
        public string DisplayName => _displayName;
        public string Subtitle => _subtitle;
        public bool Pvp => _pvp;

        /// <summary>Whether this is the below-ground zone.</summary>
        public bool Underground => _id == MezarId;
        public Vector2 HalfExtents => _halfExtents;

        private void OnEnable() => _all.Add(this);
        private void OnDisable() => _all.Remove(this);

        public bool Contains(Vector3 position)
        {
            // This uses a world-space offset, so height, rotation and scale are ignored. Edges
            // count as inside. With the zone at (100,0,0) and half extents 200, x=290 is inside
            // (offset 190) and x=310 is outside (offset 210).
            Vector3 local = position - transform.position;
            return Mathf.Abs(local.x) <= _halfExtents.x && Mathf.Abs(local.z) <= _halfExtents.y;
        }

        public static Zone At(Vector3 position)
        {
            foreach (Zone zone in _all)
            {
                if (zone.Contains(position))
                {
                    return zone;
                }
            }

            // Returns null outside every zone; IsPvp treats that as not PvP.
            return null;
        }

        public static Zone Find(int id)
        {
            foreach (Zone zone in _all)
            {
                if (zone._id == id)
                {
                    return zone;
                }
            }

            return null;
        }

        public static bool IsPvp(Vector3 position)
        {
            Zone zone = At(position);
            return zone != null && zone._pvp;
        }

        public Vector3 RespawnFor(Nation nation)
        {
            // Any nation other than AllianceB gets the alliance A point.
            Transform respawn = nation == Nation.AllianceB ? _respawnAllianceB : _respawnAllianceA;
            if (respawn == null)
            {
                respawn = _respawn;
            }

            // If neither the nation point nor the shared point is set, the zone's own centre is
            // used.
            return respawn != null ? respawn.position : transform.position;
        }
    }
}
