/*
 * Turns the monster spawners' points into hunting areas and answers where a given monster is best
 * hunted from a spot. The All property rebuilds the cached list whenever the first registered
 * spawner is not the one it was last built from. The build gathers every spawner's points and
 * groups them through HuntingAreaRules. BestFor picks the nearest matching area. Where formats
 * that area into a level range with the region name in front.
 */
using System.Collections.Generic;
using UnityEngine;
using Valberex.Core;
using Valberex.Data;
using Valberex.Network;
using Valberex.Server;

namespace Valberex.Client
{
    /// <summary>Where each monster is found, gathered from the spawners.</summary>
    public static class HuntingAreas
    {
        /// <summary>One place a kind of monster appears, gathered from the spawners.</summary>
        public sealed class Area
        {
            public Valberex.Core.HuntingArea Rules;
            public MonsterDefinition Monster;

            /// <summary>
            /// An area made of a single spawn point counts as a boss.
            /// </summary>
            public bool IsBoss => Rules.Points.Count == 1;
        }

        static readonly List<Area> _areas = new();
        /// <summary>
        /// Only the first registered spawner is compared, so other spawners being added or removed
        /// do not trigger a rebuild on their own.
        /// </summary>
        static MonsterSpawner _builtFrom;

        public static IReadOnlyList<Area> All
        {
            get
            {
                var spawner = MonsterSpawner.All.Count > 0 ? MonsterSpawner.All[0] : null;
                // With no spawners the list is cleared and stays empty until one appears.
                if (spawner != _builtFrom) Build(spawner);
                return _areas;
            }
        }

        static void Build(MonsterSpawner spawner)
        {
            _builtFrom = spawner;
            _areas.Clear();
            if (spawner == null) return;

            var points = new List<SpawnPoint>();
            var monsters = new Dictionary<int, MonsterDefinition>();
            foreach (var found in MonsterSpawner.All)
            {
                foreach (var (monster, level, position) in found.Points())
                {
                    points.Add(new SpawnPoint(monster.TypeId, level, position));
                    // If several spawners define the same TypeId, the definition seen last is
                    // kept.
                    monsters[monster.TypeId] = monster;
                }
            }

            foreach (var rules in HuntingAreaRules.Group(points, HuntingAreaRules.LinkDistance))
                _areas.Add(new Area { Rules = rules, Monster = monsters[rules.Kind] });
        }

        /// <summary>"Where to hunt" for the objective's line, or empty when it has nowhere.</summary>
        public static string Where(int monsterType, Vector3 from)
        {
            var area = BestFor(monsterType, from);
            // An empty string means no area holds this kind of monster.
            if (area == null) return "";

            // Equal bounds read "Lv 5", otherwise "Lv 3-7". The region name is put in front with "
            // · " only when it is not empty.
            var levels = area.Rules.MinLevel == area.Rules.MaxLevel
                ? $"Lv {area.Rules.MinLevel}"
                : $"Lv {area.Rules.MinLevel}-{area.Rules.MaxLevel}";
            var place = PlaceName(area.Rules.Center);
            return place.Length > 0 ? place + " · " + levels : levels;
        }

        /// <summary>The region a spot is in.</summary>
        public static string PlaceName(Vector3 position)
        {
            return WorldRegions.PlaceName(position);
        }

        /// <summary>
        /// The nearest area, preferring one in the same zone as the given spot.
        /// </summary>
        public static Area BestFor(int monsterType, Vector3 from)
        {
            Area best = null;
            var bestDistance = float.MaxValue;
            var here = Zone.At(from);
            foreach (var area in All)
            {
                if (area.Rules.Kind != monsterType) continue;

                var distance = Geometry.HorizontalDistance(area.Rules.NearestPoint(from), from);
                // An area whose centre lies in another zone gets 10000 added. A same-zone area
                // therefore wins unless the other zone's area is over 10000 closer.
                if (Zone.At(area.Rules.Center) != here) distance += 10000f;
                // A tie keeps the area found first.
                if (distance >= bestDistance) continue;

                bestDistance = distance;
                best = area;
            }
            return best;
        }
    }
}
