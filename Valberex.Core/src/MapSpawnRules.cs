/*
 * Clusters raw spawn points into camps and expands a stored camp back into per-point positions,
 * prefabs, levels and heights. Group chains together points of one zone that lie within
 * JoinDistance of any member. For each camp it records the centroid, each member's offset from it,
 * the per-point level, prefab and height arrays, and the farthest-member radius. Positions,
 * PointPrefabs, PointLevels and PointHeight use those arrays only when their length matches Count
 * clamped to MaxCount; otherwise they build values from the camp's summary fields. GearInfo is
 * separate and describes one item.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valberex.Core
{
    public readonly struct GearInfo
    {
        public readonly int Id;
        public readonly ItemKind Kind;
        public readonly int Rarity;
        public readonly int WeaponType;
        public readonly int Level;
        public readonly bool TwoHanded;
        public readonly int SetId;       // 0 — not part of a set

        public GearInfo(int id, ItemKind kind, int rarity, int weaponType, int level,
                        bool twoHanded = false, int setId = 0)
        {
            Id = id;
            Kind = kind;
            Rarity = rarity;
            WeaponType = weaponType;
            Level = level;
            TwoHanded = twoHanded;
            SetId = setId;
        }

        /// <summary>
        /// Same sort means the same kind, weapon type and handedness; id, rarity, level and set are
        /// ignored.
        /// </summary>
        public bool SameSort(GearInfo other)
        {
            return Kind == other.Kind && WeaponType == other.WeaponType && TwoHanded == other.TwoHanded;
        }
    }

    [Serializable]
    public sealed class SpawnCamp
    {
        public int Zone;
        public int Prefab;
        public float X;
        public float Z;
        public float Y;          // average ground height of the points
        public string Monster = "";
        public int Level = 1;
        public int LevelMax = 1;
        public int Count = 1;
        public float Radius = 4f;
        public float[] Offsets = new float[0];   // x,z offsets from the centre for each captured point
        public int[] Levels = new int[0];        // exact level for each captured point
        public int[] Prefabs = new int[0];       // exact prefab for each captured point
        public float[] Heights = new float[0];   // exact ground y for each captured point
    }

    [Serializable]
    public sealed class SpawnMap
    {
        public int SourcePoints;
        public List<SpawnCamp> Camps = new List<SpawnCamp>();
    }

    public readonly struct MapPoint
    {
        public readonly int Zone;
        public readonly int Prefab;
        public readonly int Level;
        public readonly float X;
        public readonly float Y;
        public readonly float Z;
        public MapPoint(int zone, int prefab, int level, float x, float z, float y = 0f)
        { Zone = zone; Prefab = prefab; Level = level; X = x; Z = z; Y = y; }
    }

    /// <summary>
    /// Groups raw spawn points into shared camps without erasing individual
    /// monster locations. Count still records density, while Offsets preserves every member.
    /// </summary>
    public static class MapSpawnRules
    {
        public const float JoinDistance = 11f;
        public const float MinRadius = 2f;
        public const int MaxCount = 40;

        /// <summary>
        /// Breadth-first flood fill: members doubles as the queue, with read walking it while
        /// neighbours are appended, and seen keeps each point in exactly one camp. Joining is
        /// transitive, so two points 20 apart share a camp when a third lies within 11 of both;
        /// prefab and level never split a camp.
        /// </summary>
        public static List<SpawnCamp> Group(IReadOnlyList<MapPoint> points)
        {
            var camps = new List<SpawnCamp>();
            var seen = new bool[points.Count];
            for (var root = 0; root < points.Count; root++)
            {
                if (seen[root]) continue;
                var members = new List<int> { root };
                seen[root] = true;
                for (var read = 0; read < members.Count; read++)
                {
                    var item = points[members[read]];
                    for (var i = 0; i < points.Count; i++)
                    {
                        if (seen[i]) continue;
                        var other = points[i];
                        if (other.Zone != item.Zone) continue;
                        if (Distance(item.X, item.Z, other.X, other.Z) > JoinDistance) continue;
                        seen[i] = true;
                        members.Add(i);
                    }
                }
                // The camp's Zone and Prefab come from its lowest-index member.
                var first = points[root];
                var centerX = members.Average(i => points[i].X);
                var centerZ = members.Average(i => points[i].Z);
                var offsets = new float[members.Count * 2];
                // Radius starts at MinRadius, so a lone point gets 2. Example: points (0,0) and
                // (10,0) are 10 apart, so they join, with centre (5,0), offsets -5,0,5,0 and
                // radius 5.
                var radius = MinRadius;
                for (var n = 0; n < members.Count; n++)
                {
                    offsets[n * 2] = points[members[n]].X - centerX;
                    offsets[n * 2 + 1] = points[members[n]].Z - centerZ;
                    radius = Math.Max(radius, Distance(centerX, centerZ, points[members[n]].X, points[members[n]].Z));
                }
                camps.Add(new SpawnCamp {
                    Zone = first.Zone,
                    Prefab = first.Prefab,
                    Count = members.Count,
                    Level = members.Min(i => points[i].Level),
                    LevelMax = members.Max(i => points[i].Level),
                    Levels = members.Select(i => points[i].Level).ToArray(),
                    Prefabs = members.Select(i => points[i].Prefab).ToArray(),
                    Heights = members.Select(i => points[i].Y).ToArray(),
                    X = centerX, Z = centerZ, Y = members.Average(i => points[i].Y),
                    Radius = (float)Math.Round(radius, 1), Offsets = offsets
                });
            }
            return camps;
        }

        public static List<(float x, float z)> Positions(SpawnCamp camp)
        {
            // Count is clamped to 0..MaxCount. A camp of 50 points stores 100 offsets, fails the
            // length check against 80 and is laid out on the spiral below.
            var count = Math.Max(0, Math.Min(MaxCount, camp.Count));
            var result = new List<(float, float)>(count);
            if (camp.Offsets != null && camp.Offsets.Length == count * 2)
            {
                for (var i = 0; i < count; i++)
                    result.Add((camp.X + camp.Offsets[i * 2], camp.Z + camp.Offsets[i * 2 + 1]));
                return result;
            }
            var radius = Math.Max(MinRadius, camp.Radius);
            for (var index = 0; index < count; index++)
            {
                if (count == 1) { result.Add((camp.X, camp.Z)); break; }
                // Points spiral outward by the golden angle in radians, with distance growing as
                // the square root of the index, which spreads them evenly over the disc. Example:
                // radius 4 and count 4 put index 0 about 1.41 from the centre and index 3 about
                // 3.74.
                var distance = radius * Math.Sqrt(((double)index + 0.5) / count);
                var angle = index * 2.39996323; // golden angle keeps every dot distinct
                result.Add((camp.X + (float)(Math.Cos(angle) * distance),
                    camp.Z + (float)(Math.Sin(angle) * distance)));
            }
            return result;
        }

        public static List<int> PointPrefabs(SpawnCamp camp)
        {
            var count = Math.Max(0, Math.Min(MaxCount, camp.Count));
            // Without a matching array, the distinct stored prefabs are cycled, or camp.Prefab
            // alone is used. Prefabs [7,7,9] with Count 5 gives 7,9,7,9,7.
            if (camp.Prefabs != null && camp.Prefabs.Length == count) return camp.Prefabs.ToList();
            var members = camp.Prefabs != null && camp.Prefabs.Length > 0
                ? camp.Prefabs.Distinct().ToArray() : new[] { camp.Prefab };
            var result = new List<int>(count);
            for (var i = 0; i < count; i++) result.Add(members[i % members.Length]);
            return result;
        }

        public static float PointHeight(SpawnCamp camp, int index)
        {
            // Falls back to the camp's average Y unless Heights matches the clamped count and
            // index lies within it.
            return camp.Heights != null && camp.Heights.Length == Math.Max(0, Math.Min(MaxCount, camp.Count)) && index < camp.Heights.Length
                ? camp.Heights[index] : camp.Y;
        }

        public static List<int> PointLevels(SpawnCamp camp)
        {
            var count = Math.Max(0, Math.Min(MaxCount, camp.Count));
            if (camp.Levels != null && camp.Levels.Length == count) return camp.Levels.ToList();
            // The fallback orders Level and LevelMax, lifts the low end to at least 1 and spreads
            // levels evenly by integer division. Levels 3–6 over count 4 give 3,4,5,6; over count
            // 8 they give 3,3,4,4,5,5,6,6.
            var low = Math.Max(1, Math.Min(camp.Level, camp.LevelMax));
            var high = Math.Max(low, Math.Max(camp.Level, camp.LevelMax));
            var result = new List<int>(count);
            for (var i = 0; i < count; i++) result.Add(low + (high - low + 1) * i / Math.Max(1, count));
            return result;
        }

        /// <summary>
        /// Horizontal distance on x and z only, so height plays no part in joining or in the
        /// radius.
        /// </summary>
        static float Distance(float ax, float az, float bx, float bz)
        { float dx = ax - bx, dz = az - bz; return (float)Math.Sqrt(dx * dx + dz * dz); }
    }
}
