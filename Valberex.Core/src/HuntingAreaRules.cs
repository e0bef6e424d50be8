using System.Collections.Generic;
using UnityEngine;

namespace Valberex.Core
{
    /// <summary>One reportable spawn point.</summary>
    public readonly struct SpawnPoint
    {
        public readonly int Kind;
        public readonly int Level;
        public readonly Vector3 Position;

        public SpawnPoint(int kind, int level, Vector3 position)
        {
            Kind = kind;
            Level = level;
            Position = position;
        }
    }

    /// <summary>One place where a monster kind is found: an island of connected spawn points.</summary>
    public sealed class HuntingArea
    {
        public int Kind;
        public int MinLevel;
        public int MaxLevel;

        /// <summary>The spawn point nearest the island centre, so the waypoint always lies on a camp.</summary>
        public Vector3 Center;

        /// <summary>The island's spawn point nearest <paramref name="from"/> — where a pin should go.</summary>
        public Vector3 NearestPoint(Vector3 from)
        {
            // Center is the fallback only when Points is empty. Ties keep the earlier point
            // because the comparison is strict.
            Vector3 best = Center;
            float bestDistance = float.MaxValue;
            foreach (Vector3 point in Points)
            {
                float d = Geometry.HorizontalDistance(point, from);
                if (d >= bestDistance) continue;
                bestDistance = d;
                best = point;
            }
            return best;
        }

        public readonly List<Vector3> Points = new List<Vector3>();
    }

    /// <summary>
    /// Groups individual spawn points into hunting areas.
    /// </summary>
    public static class HuntingAreaRules
    {
        /// <summary>Points within this distance belong to the same hunting area.</summary>
        public const float LinkDistance = 150f;

        /// <summary>
        /// Connects points of the same kind that are within <paramref name="link"/> of each other
        /// (single linkage).  One spawn point standing between two others therefore joins
        /// them into a single area.
        /// </summary>
        public static List<HuntingArea> Group(IReadOnlyList<SpawnPoint> points, float link = LinkDistance)
        {
            // The pass compares every pair, O(n²), and merges only points of the same Kind, so
            // different kinds never share an area.
            int count = points.Count;
            int[] parent = new int[count];
            for (int i = 0; i < count; i++) parent[i] = i;

            int Root(int index)
            {
                // Path halving keeps the trees shallow across the pair loop.
                while (parent[index] != index)
                {
                    parent[index] = parent[parent[index]]; // path halving
                    index = parent[index];
                }
                return index;
            }

            for (int i = 0; i < count; i++)
            {
                for (int j = i + 1; j < count; j++)
                {
                    if (points[i].Kind != points[j].Kind) continue;
                    if (Geometry.HorizontalDistance(points[i].Position, points[j].Position) > link) continue;
                    parent[Root(i)] = Root(j);
                }
            }

            Dictionary<int, HuntingArea> islands = new Dictionary<int, HuntingArea>();
            Dictionary<int, Vector3> sums = new Dictionary<int, Vector3>();
            for (int i = 0; i < count; i++)
            {
                // The island is keyed by the final root, so every member lands in one HuntingArea
                // whatever the merge order.
                int root = Root(i);
                if (!islands.TryGetValue(root, out HuntingArea area))
                {
                    // The int.MaxValue and int.MinValue starting values are always replaced,
                    // because each island gets at least one point.
                    area = new HuntingArea { Kind = points[i].Kind, MinLevel = int.MaxValue, MaxLevel = int.MinValue };
                    islands[root] = area;
                    sums[root] = Vector3.zero;
                }
                area.Points.Add(points[i].Position);
                area.MinLevel = Mathf.Min(area.MinLevel, points[i].Level);
                area.MaxLevel = Mathf.Max(area.MaxLevel, points[i].Level);
                sums[root] += points[i].Position;
            }

            List<HuntingArea> result = new List<HuntingArea>();
            foreach (KeyValuePair<int, HuntingArea> island in islands)
            {
                // Pin the waypoint on a real spawn point, not on the centroid: the centroid may land
                // between camps where the player cannot stand.
                island.Value.Center = island.Value.NearestPoint(sums[island.Key] / island.Value.Points.Count);
                result.Add(island.Value);
            }
            // Easiest first, then by kind for a stable list.
            result.Sort((a, b) => a.MinLevel != b.MinLevel ? a.MinLevel.CompareTo(b.MinLevel) : a.Kind.CompareTo(b.Kind));
            return result;
        }

        /// <summary>
        /// 0 trivial, 1 normal, 2 dangerous, 3 impossible — judged from the player's level.
        /// </summary>
        public static int Difficulty(int playerLevel, int areaMinLevel, int areaMaxLevel)
        {
            // The order matters. An area is trivial only when its top level is more than 5 below
            // the player. Example: at player 20, an area of 10–14 is 0, 18–22 is 1, 23–25 is 2 and
            // 26+ is 3.
            if (areaMaxLevel < playerLevel - 5) return 0;
            if (areaMinLevel <= playerLevel + 2) return 1;
            if (areaMinLevel <= playerLevel + 5) return 2;
            return 3;
        }
    }
}
