/*
 * Lists one texture per zone for the map, along with the world area that texture covers, and looks
 * a map up by zone id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Valberex.Data
{
    [Serializable]
    public sealed class ZoneMap
    {
        public int ZoneId;
        public Texture2D Texture;

        /// <summary>World-space bounds the texture covers.</summary>
        public Vector3 Center;
        public Vector2 HalfExtents;
    }

    [CreateAssetMenu(menuName = "Valberex/Map Catalog")]
    public sealed class MapCatalog : ScriptableObject
    {
        public const string ResourcePath = "MapCatalog";

        [SerializeField] private List<ZoneMap> _maps = new List<ZoneMap>();

        private static MapCatalog _instance;
        public static MapCatalog Instance => _instance != null ? _instance : _instance = Resources.Load<MapCatalog>(ResourcePath);

        public IReadOnlyList<ZoneMap> Maps => _maps;

        /// <summary>
        /// A linear search in which the first map with the zone id wins; null when the zone has
        /// none.
        /// </summary>
        public ZoneMap For(int zoneId)
        {
            foreach (ZoneMap map in _maps)
                if (map.ZoneId == zoneId)
                    return map;

            return null;
        }

        /// <summary>
        /// Replaces the whole list, and Maps and For read it from then on.
        /// </summary>
        public void SetMaps(List<ZoneMap> maps) => _maps = maps;
    }
}
