using System;
using System.Collections.Generic;
using UnityEngine;
using Valberex.Core;

namespace Valberex.Client
{
    /// <summary>
    /// Distant stand-ins for landmarks, drawn at the horizon and hidden once a real model is close.
    /// </summary>
    public sealed class HorizonLandmarks : MonoBehaviour
    {
        /// <summary>
        /// Looked up once so the per-frame colour writes do not hash the property name each time.
        /// </summary>
        static readonly int ColorId = Shader.PropertyToID("_Color");

        /// <summary>Where the lighthouse stand-in is placed.</summary>
        public static readonly Vector2 KavsakLighthouse = new(-78f, -36f);

        const float DrawDistance = 600f;
        const float RealVisible = 470f;
        /// <summary>
        /// Share of the part's own tint in its final colour; the remaining 58% is fog colour.
        /// </summary>
        const float Clarity = 0.42f;

        [SerializeField] Material _material;

        MaterialPropertyBlock _block;
        readonly List<Landmark> _landmarks = new();

        sealed class Landmark
        {
            /// <summary>
            /// Parent of all the landmark's parts; LateUpdate moves, scales and toggles this
            /// object, never the parts.
            /// </summary>
            public Transform Root;
            /// <summary>
            /// The landmark's true world spot, kept separately because Root.position is overwritten
            /// with the pulled-in spot each frame.
            /// </summary>
            public Vector3 Position;
            public bool HasRealModel;
            /// <summary>
            /// Each renderer paired with its unfogged tint, which LateUpdate blends with the fog
            /// again every frame.
            /// </summary>
            public readonly List<(Renderer Renderer, Color Tint)> Parts = new();
        }

        void Start()
        {
            // With no material, or in batch mode, the component disables itself before building
            // anything, so LateUpdate never runs on an empty list.
            if (_material == null || Application.isBatchMode) { enabled = false; return; }

            // One block is reused for every renderer; its colour is set again just before each
            // SetPropertyBlock call.
            _block = new MaterialPropertyBlock();

            var tintDark = new Color(0.36f, 0.40f, 0.48f);
            var snow = new Color(0.95f, 0.97f, 1f);
            // The fixed seed makes the mountain range come out the same on every run. The Cone
            // seeds drawn from it are fixed for the same reason.
            var random = new System.Random(31);

            // Steps of 230 from -1100 give 17 peaks, the last at x = 2580, since the next step
            // (2810) passes 2700.
            for (float x = -1100f; x <= 2700f; x += 230f)
            {
                var height = 260f + (float)random.NextDouble() * 180f;
                var radius = 280f + (float)random.NextDouble() * 140f;
                var position = new Vector3(x + (float)random.NextDouble() * 80f, 0f,
                    1250f + (float)random.NextDouble() * 220f);
                var peak = Add("Peak", position, false);
                Part(peak, Cone(7, random.Next()), Vector3.zero, new Vector3(radius, height, radius * 0.8f), tintDark);
                // The snow cap is a smaller cone whose base sits at 62% of the peak's height. With
                // a 0.38 height share, its tip reaches exactly the peak's full height.
                Part(peak, Cone(7, random.Next()), new Vector3(0f, height * 0.62f, 0f),
                    new Vector3(radius * 0.4f, height * 0.38f, radius * 0.32f), snow);
            }

            var volcano = ContinentLayout.AvlakCenter + new Vector3(
                AvlakLayout.Volcano.x, 0f, AvlakLayout.Volcano.y);
            var vent = Add("Volcano", volcano, true);
            Part(vent, Cone(9, 5), Vector3.zero, new Vector3(420f, 150f, 420f),
                new Color(0.22f, 0.18f, 0.17f));
            Part(vent, Column(8, 0.35f, 1f), new Vector3(0f, 140f, 0f), new Vector3(70f, 260f, 70f),
                new Color(0.45f, 0.43f, 0.42f));

            var craterPosition = AvlakLayout.Crater + AvlakLayout.Polar(135f, 131f);
            var tower = Add("Broken Tower", ContinentLayout.AvlakCenter + new Vector3(
                craterPosition.x, 0f, craterPosition.y), true);
            Part(tower, Column(6, 0.8f, 1f), Vector3.zero, new Vector3(16f, 70f, 16f),
                new Color(0.55f, 0.36f, 0.32f));
            // Child 0 is the tower's only part, tilted a few degrees on two axes.
            tower.Root.GetChild(0).localRotation = Quaternion.Euler(6f, 0f, -4f);

            var lighthouse = Add("Lighthouse", new Vector3(
                KavsakLighthouse.x, 0f, KavsakLighthouse.y), true);
            Part(lighthouse, Column(8, 0.75f, 1f), Vector3.zero, new Vector3(9f, 46f, 9f),
                new Color(0.82f, 0.80f, 0.74f));
            // A straight, short column placed on top of the 46-high shaft.
            Part(lighthouse, Column(8, 1f, 1f), new Vector3(0f, 46f, 0f), new Vector3(6f, 5f, 6f),
                new Color(1f, 0.85f, 0.45f));
        }

        void LateUpdate()
        {
            var camera = Camera.main;
            if (camera == null) return;

            var eye = camera.transform.position;
            var fog = RenderSettings.fogColor;

            foreach (var landmark in _landmarks)
            {
                var difference = landmark.Position - eye;
                var distance = new Vector2(difference.x, difference.z).magnitude;
                var showStandIn = !landmark.HasRealModel || distance >= RealVisible;
                // The active flag is written only when it changes.
                if (landmark.Root.gameObject.activeSelf != showStandIn)
                    landmark.Root.gameObject.SetActive(showStandIn);
                if (!showStandIn) continue;

                // At 1200 away, scale is 600 / 1200 = 0.5. The root is moved halfway along the
                // full 3D offset from the eye and halved in size, so its apparent size does not
                // change.
                var scale = distance > DrawDistance ? DrawDistance / distance : 1f;
                landmark.Root.position = eye + difference * scale;
                landmark.Root.localScale = Vector3.one * scale;

                foreach (var (renderer, tint) in landmark.Parts)
                {
                    // Rewritten every frame so the parts follow changes in the fog colour.
                    _block.SetColor(ColorId, Color.Lerp(fog, tint, Clarity));
                    renderer.SetPropertyBlock(_block);
                }
            }
        }

        Landmark Add(string name, Vector3 position, bool real)
        {
            var root = new GameObject("Horizon " + name);
            root.transform.SetParent(transform.parent, false);
            var landmark = new Landmark { Root = root.transform, Position = position, HasRealModel = real };
            _landmarks.Add(landmark);
            return landmark;
        }

        void Part(Landmark landmark, Mesh mesh, Vector3 offset, Vector3 size, Color color)
        {
            var part = new GameObject("Part");
            part.transform.SetParent(landmark.Root, false);
            part.transform.localPosition = offset;
            // Both meshes fit a unit box (height 1, width at most 1), so size is the part's real
            // extent before the root's scale.
            part.transform.localScale = size;
            part.AddComponent<MeshFilter>().sharedMesh = mesh;

            var renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            landmark.Parts.Add((renderer, color));
        }

        /// <summary>A rough cone with a jittered apex and ring, one triangle per side.</summary>
        static Mesh Cone(int sides, int seed)
        {
            var random = new System.Random(seed);
            var apex = new Vector3((float)(random.NextDouble() - 0.5) * 0.15f, 1f,
                (float)(random.NextDouble() - 0.5) * 0.15f);
            var ring = new Vector3[sides];
            // Ring radius is 0.375 to 0.5, and the apex leans by at most 0.075 on x and z, so no
            // two peaks match.
            for (var i = 0; i < sides; i++)
            {
                var angle = i * Mathf.PI * 2f / sides;
                var radius = 0.5f * (0.75f + (float)random.NextDouble() * 0.25f);
                ring[i] = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
            }

            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            for (var i = 0; i < sides; i++)
            {
                // Each triangle gets its own three vertices so RecalculateNormals yields one flat
                // normal per face. There is no base face.
                vertices.Add(ring[i]);
                vertices.Add(apex);
                vertices.Add(ring[(i + 1) % sides]);
                triangles.Add(vertices.Count - 3);
                triangles.Add(vertices.Count - 2);
                triangles.Add(vertices.Count - 1);
            }
            return Build(vertices, triangles);
        }

        /// <summary>A flat-sided column, its width going from the bottom's to the top's.</summary>
        static Mesh Column(int sides, float bottom, float top)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            for (var i = 0; i < sides; i++)
            {
                var a0 = i * Mathf.PI * 2f / sides;
                var a1 = (i + 1) * Mathf.PI * 2f / sides;
                var bottomStart = new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)) * 0.5f * bottom;
                var bottomEnd = new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1)) * 0.5f * bottom;
                // Radius goes from 0.5 × bottom at y = 0 to 0.5 × top at y = 1; Column(6, 0.8, 1)
                // narrows toward the base.
                var topStart = new Vector3(Mathf.Cos(a0) * 0.5f * top, 1f, Mathf.Sin(a0) * 0.5f * top);
                var topEnd = new Vector3(Mathf.Cos(a1) * 0.5f * top, 1f, Mathf.Sin(a1) * 0.5f * top);
                var first = vertices.Count;
                vertices.AddRange(new[] { bottomStart, topStart, topEnd, bottomEnd });
                // Four vertices per side split into two triangles; the ends are left open.
                triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
            }
            return Build(vertices, triangles);
        }

        static Mesh Build(List<Vector3> vertices, List<int> triangles)
        {
            var mesh = new Mesh();
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
