using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Valberex.Core;
using Valberex.Data;

namespace Valberex.Network
{
    /// <summary>Turns a slot's layout and kit into something standable: 3×3 floor tiles per room, one gap
    /// tile per corridor, walls on the void side of each tile, and a NavMesh over the floor.</summary>
    public static class DungeonGeometry
    {
        public const float Tile = 4f;

        /// <summary>
        /// Each cell spans 4 tiles, made up of 3 room tiles and 1 gap tile that holds a corridor
        /// when the cells are linked.
        /// </summary>
        private const int TilesPerCell = 4;

        private const int RoomTiles = 3;

        /// <summary>The layer walls and decor are put on.</summary>
        private const int OccluderLayer = 9;

        private static readonly Vector2Int[] Directions = { new(1, 0), new(-1, 0), new(0, 1), new(0, -1) };

        public static Vector3 RoomCenter(DungeonSlot slot, RoomCell cell)
        {
            // world-space centre of a cell, for lights, props and spawn points
            return slot.Origin + new Vector3((cell.X * TilesPerCell + 1) * Tile, 0f, (cell.Y * TilesPerCell + 1) * Tile);
        }

        /// <summary>Every floor tile (tile units): each room's 3×3 tiles plus one gap tile per link.</summary>
        public static HashSet<Vector2Int> FloorTiles(DungeonLayout layout)
        {
            var tiles = new HashSet<Vector2Int>();
            foreach (var cell in layout.Rooms)
                for (var dx = 0; dx < RoomTiles; dx++)
                    for (var dy = 0; dy < RoomTiles; dy++)
                        tiles.Add(new Vector2Int(cell.X * TilesPerCell + dx, cell.Y * TilesPerCell + dy));

            foreach (var (a, b) in layout.Links)
            {
                var first = layout.Rooms[a];
                var second = layout.Rooms[b];
                // always the negative-direction end, so each corridor is recognized from both sides alike
                var low = first.X < second.X || first.Y < second.Y ? first : second;
                // The gap tile sits at offset 3 (just past the room) on the link's axis and in the
                // middle row on the other axis.
                tiles.Add(first.Y == second.Y
                    ? new Vector2Int(low.X * TilesPerCell + RoomTiles, low.Y * TilesPerCell + 1)   // east end
                    : new Vector2Int(low.X * TilesPerCell + 1, low.Y * TilesPerCell + RoomTiles)); // north end
            }

            return tiles;
        }

        /// <summary>Builds the slot's NavMesh and, when asked, its visual pieces.</summary>
        public static Built Build(DungeonSlot slot, DungeonLayout layout, DungeonKit kit, int seed, bool visuals, bool navMesh = true)
        {
            var tiles = FloorTiles(layout);
            var built = new Built();
            if (navMesh) built.NavMesh = BuildNavMesh(slot.Origin, tiles);
            if (visuals && kit != null) built.Root = BuildPieces(slot, tiles, kit, layout, seed);
            return built;
        }

        private static Vector3 TileCenter(Vector3 origin, Vector2Int tile)
        {
            // Tile indices map to tile centres, so tile (0,0) is centred on the origin.
            return origin + new Vector3(tile.x * Tile, 0f, tile.y * Tile);
        }

        /// <summary>The slot's NavMesh: a thin box source per floor tile, baked with the default agent
        /// settings and added at runtime.</summary>
        private static NavMeshDataInstance BuildNavMesh(Vector3 origin, HashSet<Vector2Int> tiles)
        {
            const float thickness = 0.2f;
            var sources = new List<NavMeshBuildSource>(tiles.Count);
            // The bounds start at the origin tile and grow with every tile, so an empty set still
            // gives a zero-sized box at the origin.
            var bounds = new Bounds(TileCenter(origin, new Vector2Int(0, 0)), Vector3.zero);
            foreach (var tile in tiles)
            {
                // Lowering by half the thickness puts each box's top face at the slot's floor
                // height.
                var center = TileCenter(origin, tile) + Vector3.down * (thickness / 2f);
                sources.Add(new NavMeshBuildSource
                {
                    shape = NavMeshBuildSourceShape.Box,
                    size = new Vector3(Tile, thickness, Tile),
                    transform = Matrix4x4.Translate(center),
                    area = 0,
                });
                // a tile-sized cube around every floor tile
                bounds.Encapsulate(new Bounds(center, new Vector3(Tile, Tile, Tile)));
            }

            // Agent settings ID 0 matches the area 0 used by the sources.
            var data = NavMeshBuilder.BuildNavMeshData(NavMesh.GetSettingsByID(0), sources, bounds, Vector3.zero, Quaternion.identity);
            return NavMesh.AddNavMeshData(data);
        }

        /// <summary>Authored dressing: floor tiles with the kit's seeded rotation, walls on every void face,
        /// torches, pillars, and props and a light per room.</summary>
        private static GameObject BuildPieces(DungeonSlot slot, HashSet<Vector2Int> tiles, DungeonKit kit, DungeonLayout layout, int seed)
        {
            var random = new System.Random(seed);
            var root = new GameObject($"Zindan {slot.Index} ({kit.DisplayName})");
            root.transform.position = slot.Origin;
            var floors = Group(root, "Floors");
            var walls = Group(root, "Walls");
            var decor = Group(root, "Decor");

            // wall corners (half-tile units), and which way the walls through them run
            var faces = new Dictionary<Vector2Int, int>();
            var wallsBuilt = 0;

            foreach (var tile in tiles)
            {
                var center = TileCenter(slot.Origin, tile);
                // Floor rotations come from the seeded random, in steps of 90 degrees.
                Place(Pick(kit.Floors, random), floors, center, Quaternion.Euler(0f, 90f * random.Next(4), 0f));

                foreach (var direction in Directions)
                {
                    // A wall is placed only where the neighbouring tile is void, so shared edges
                    // between floor tiles stay open.
                    if (tiles.Contains(tile + direction)) continue;

                    var outward = new Vector3(direction.x, 0f, direction.y);
                    var rotation = Quaternion.LookRotation(-outward);
                    var position = center + outward * (Tile / 2f);
                    Place(Pick(kit.Walls, random), walls, position, rotation);

                    // The counter is shared across the whole slot, so a torch goes on every third
                    // wall overall, not every third wall per tile.
                    if (wallsBuilt++ % 3 == 0 && kit.Torch != null)
                        Place(kit.Torch, decor, position - outward * 0.5f + Vector3.up * (Tile * 0.55f), rotation);

                    // a pillar has a wall running both ways at one of its corners
                    var east = direction.y != 0;
                    // For example, tile (1,1) facing (0,1) gives corners (1,3) and (3,3), which
                    // are world (2,6) and (6,6) at the wall's two ends.
                    var inner = new Vector2Int(tile.x * 2 + direction.x - (east ? 1 : 0), tile.y * 2 + direction.y - (east ? 0 : 1));
                    var other = inner + (east ? new Vector2Int(2, 0) : new Vector2Int(0, 2));
                    foreach (var pillar in new[] { inner, other })
                        faces[pillar] = faces.GetValueOrDefault(pillar) | (east ? 1 : 2);
                }
            }

            if (kit.Pillar != null)
                foreach (var pillar in faces)
                    if (pillar.Value == 3)
                        Place(kit.Pillar, walls, slot.Origin + new Vector3(pillar.Key.x * Tile / 2f, 0f, pillar.Key.y * Tile / 2f), Quaternion.identity);

            // rooms get light and clutter; corridors stay dark
            foreach (var cell in layout.Rooms)
            {
                var center = RoomCenter(slot, cell);
                // Props appear in about 70% of rooms, placed 1.2 tiles off-centre.
                if (kit.Props.Length > 0 && random.NextDouble() < 0.7)
                {
                    Place(Pick(kit.Props, random), decor, center + new Vector3(Tile * (random.Next(2) == 0 ? -1.2f : 1.2f), 0f, Tile * 1.2f),
                        Quaternion.Euler(0f, random.Next(360), 0f));
                }

                var lightHost = new GameObject("Light");
                var light = lightHost.AddComponent<Light>();
                lightHost.transform.SetParent(decor, false);
                lightHost.transform.position = center + Vector3.up * (Tile + 1f);
                light.type = LightType.Point;
                // With RoomTiles 3 and Tile 4, the range is 3·4 + 4 = 16, reaching across one room
                // cell.
                light.range = Tile * RoomTiles + 4f;
                light.intensity = 2.2f;
                light.color = kit.LightColor;
            }

            // The tint runs after every piece exists, so props and torches are tinted as well.
            Tint(root, kit.Tint);

            // Only wall and decor children get the occluder layer, so floors keep their prefab
            // layers.
            foreach (Transform part in walls) SetLayer(part.gameObject, OccluderLayer);
            foreach (Transform decoration in decor) SetLayer(decoration.gameObject, OccluderLayer);

            return root;
        }

        /// <summary>The kit's tint through a property block, so the shared materials stay untouched.</summary>
        private static void Tint(GameObject root, Color tint)
        {
            // White leaves the prefabs' own colours as they are, with no property blocks set.
            if (tint == Color.white) return;
            var block = new MaterialPropertyBlock();
            foreach (var renderer in root.GetComponentsInChildren<Renderer>())
            {
                // The renderer's existing block is read first, so other per-renderer properties
                // survive.
                renderer.GetPropertyBlock(block);
                block.SetColor("_BaseColor", tint);
                renderer.SetPropertyBlock(block);
            }
        }

        private static Transform Group(GameObject root, string name)
        {
            var group = new GameObject(name);
            group.transform.SetParent(root.transform, false);
            return group.transform;
        }

        private static GameObject Pick(GameObject[] options, System.Random random)
        {
            return options[random.Next(options.Length)];
        }

        private static void Place(GameObject prefab, Transform parent, Vector3 position, Quaternion rotation)
        {
            // A missing prefab in a kit is skipped, not treated as an error.
            if (prefab == null) return;
            Object.Instantiate(prefab, position, rotation, parent);
        }

        private static void SetLayer(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform child in go.transform) SetLayer(child.gameObject, layer);
        }

        /// <summary>Everything built under one slot, removable in one call.</summary>
        public sealed class Built
        {
            public GameObject Root;

            public NavMeshDataInstance NavMesh;

            public void Destroy()
            {
                // The valid check makes Destroy safe when no NavMesh was built.
                if (NavMesh.valid) NavMesh.Remove();
                if (Root != null) Object.Destroy(Root);
            }
        }
    }
}
