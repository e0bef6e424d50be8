/*
 * Generates a dungeon's room graph deterministically from a seed and a dungeon kind. Generate
 * grows a tree of grid cells outward from the entrance at (0,0) and then adds up to two extra
 * links between adjacent rooms to form loops. The breadth-first Depths then picks the deepest room
 * as the boss and draws mini-boss rooms from the rest. Links and the boss fields refer to rooms by
 * their index in Rooms.
 */
using System;
using System.Collections.Generic;

namespace Valberex.Core
{
    /// <summary>
    /// A grid coordinate with value equality, so it can key the occupancy dictionary.
    /// </summary>
    public readonly struct RoomCell : IEquatable<RoomCell>
    {
        public readonly int X;
        public readonly int Y;

        public RoomCell(int x, int y)
        {
            X = x;
            Y = y;
        }

        public bool Equals(RoomCell other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is RoomCell other && Equals(other);
        /// <summary>
        /// Multiplying X by 397 before the xor keeps mirrored cells apart: (1,2) hashes to 399 and
        /// (2,1) to 795.
        /// </summary>
        public override int GetHashCode() => X * 397 ^ Y;
        public override string ToString() => $"({X},{Y})";
    }

    /// <summary>
    /// Zindan oda yerleşimi: ızgara üstünde birbirine bağlı odalar.
    /// Çekirdekte bilerek Unity tipi yok — unit-test altında.
    /// </summary>
    public sealed class DungeonLayout
    {
        /// <summary>
        /// The four orthogonal neighbour offsets; rooms only ever connect along these.
        /// </summary>
        static readonly RoomCell[] Steps =
        {
            new RoomCell(1, 0), new RoomCell(-1, 0), new RoomCell(0, 1), new RoomCell(0, -1),
        };

        public IReadOnlyList<RoomCell> Rooms { get; }
        public IReadOnlyList<(int A, int B)> Links { get; } // her oda en az bir yoldan erişilir, döngüler de olabilir
        public int Entrance => 0;
        public int Boss { get; } // girişten en uzak
        public IReadOnlyList<int> MiniBossRooms { get; }

        DungeonLayout(List<RoomCell> rooms, List<(int, int)> links, int boss, List<int> miniBosses)
        {
            Rooms = rooms;
            Links = links;
            Boss = boss;
            MiniBossRooms = miniBosses;
        }

        public static DungeonLayout Generate(int seed, DungeonKind kind)
        {
            // The same seed and kind give the same layout, and adding the kind makes each kind
            // differ under one seed.
            var rng = new Random(seed * 31 + (int)kind);
            var range = DungeonRules.Rooms(kind);
            // Next's upper bound is exclusive, hence Max + 1, so a daily dungeon always gets 6
            // rooms.
            var count = rng.Next(range.Min, range.Max + 1);

            var rooms = new List<RoomCell> { new RoomCell(0, 0) };
            var occ = new Dictionary<RoomCell, int> { [rooms[0]] = 0 };
            var links = new List<(int A, int B)>();

            // Each pass picks an existing room and a direction and retries if that cell is
            // occupied. Each new room links only to the room it grew from, so these links form a
            // tree.
            while (rooms.Count < count)
            {
                var from = rng.Next(rooms.Count);
                var step = Steps[rng.Next(Steps.Length)];
                var cell = new RoomCell(rooms[from].X + step.X, rooms[from].Y + step.Y);
                if (occ.ContainsKey(cell)) continue;
                occ[cell] = rooms.Count;
                links.Add((from, rooms.Count));
                rooms.Add(cell);
            }

            // birkaç döngü ekle — en fazla 50 deneme
            var loops = rng.Next(3);
            // The cap on tries stops the loop when no unlinked neighbour pair can be found, so
            // fewer loops than were drawn may be added.
            for (var tries = 0; loops > 0 && tries < 50; tries++)
            {
                var at = rng.Next(rooms.Count);
                var step = Steps[rng.Next(Steps.Length)];
                if (!occ.TryGetValue(new RoomCell(rooms[at].X + step.X, rooms[at].Y + step.Y), out var to)) continue;
                // Links are undirected, so both orders are checked; a pair already linked, such as
                // a room and its parent, is skipped.
                if (links.Contains((at, to)) || links.Contains((to, at))) continue;
                links.Add((at, to));
                loops--;
            }

            var depth = Depths(rooms.Count, links);
            // The search starts at room 1, so the entrance is never the boss; on equal depth the
            // lowest index is kept.
            var boss = 1;
            for (var i = 1; i < rooms.Count; i++)
                if (depth[i] > depth[boss]) boss = i;

            // ara patronlara yetecek oda yoksa derinlik şartı gevşetilir
            var miniBosses = new List<int>();
            // First tries rooms at depth 2 or more. If that gives fewer than the kind needs, it
            // retries at depth 1, which admits every room except the entrance and the boss.
            for (var depthNeeded = 2; depthNeeded >= 1 && miniBosses.Count < DungeonRules.MiniBosses(kind); depthNeeded--)
            {
                miniBosses.Clear();
                for (var i = 1; i < rooms.Count; i++)
                    if (i != boss && depth[i] >= depthNeeded) miniBosses.Add(i);
            }
            // adaylar karıştırılır.
            for (var i = miniBosses.Count - 1; i > 0; i--)
            {
                // A Fisher–Yates shuffle, so the mini-bosses taken next are a uniform random pick
                // from the candidates.
                var j = rng.Next(i + 1);
                (miniBosses[i], miniBosses[j]) = (miniBosses[j], miniBosses[i]);
            }
            // Takes as many rooms as the kind asks for, or every candidate if there are fewer.
            miniBosses = miniBosses.GetRange(0, Math.Min(DungeonRules.MiniBosses(kind), miniBosses.Count));

            return new DungeonLayout(rooms, links, boss, miniBosses);
        }

        /// <summary>
        /// Runs a breadth-first search from the entrance over the undirected links, giving each
        /// room's fewest-link distance, with -1 marking rooms not yet reached. Each dequeue scans
        /// the whole link list.
        /// </summary>
        static int[] Depths(int count, List<(int A, int B)> links)
        {
            var depth = new int[count];
            for (var i = 1; i < count; i++) depth[i] = -1;
            var queue = new Queue<int>();
            queue.Enqueue(0);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                foreach (var (a, b) in links)
                {
                    // Yields the other end of a link that touches current, or -1 if the link does
                    // not touch it.
                    var next = a == current ? b : b == current ? a : -1;
                    if (next < 0 || depth[next] >= 0) continue;
                    depth[next] = depth[current] + 1;
                    queue.Enqueue(next);
                }
            }
            return depth;
        }
    }
}
