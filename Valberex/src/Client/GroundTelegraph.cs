/*
 * Draws a boss's circular danger area as world-space meshes laid over the floor. Warn and Impact
 * both go through Create, which spawns a self-destroying object with an outline mesh and, for a
 * warning, a fill mesh, then runs Update once so geometry exists on the first frame. Each Update
 * turns elapsed time into a 0–1 progress and rebuilds the meshes: a warning's fill disc grows
 * toward its fixed outline, while an impact's ring sweeps outward. Every vertex is placed by a
 * downward raycast through OnGround, and the object and its meshes are destroyed when progress
 * reaches 1.
 */
using System.Collections.Generic;
using UnityEngine;
using Valberex.Client.Audio;

namespace Valberex.Client
{
    /// <summary>
    /// A boss's ground telegraph: a red area that is on the floor rather
    /// than a flat disc under the boss, with a bright fill that grows to
    /// the damage radius over the warning so the danger zone is precisely
    /// readable. Every point of the area is sampled against the ground,
    /// so the telegraph follows steps, ramps and raised tiles instead of
    /// being swallowed by them.
    /// </summary>
    public sealed class GroundTelegraph : MonoBehaviour
    {
        /// <summary>
        /// Height added above the ray hit so the mesh sits over the floor instead of sharing its
        /// surface.
        /// </summary>
        private const float Lift = 0.12f;
        private const float ImpactSeconds = 0.45f;
        /// <summary>
        /// Segments points per circle, so a disc has 1 + 6 × 56 = 337 vertices and a ring has 2 ×
        /// 56 = 112.
        /// </summary>
        private const int Segments = 56, FillRings = 6;
        private const float OutlineWidth = 0.35f;
        private const int CharacterLayer = 8;

        private Mesh _fillMesh, _outlineMesh;
        private Vector3 _center;
        private float _start, _seconds, _radius;
        private bool _impact;

        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        private static readonly Color WarnOutline = new Color(3f, 0.15f, 0.1f);
        private static readonly Color WarnFill = new Color(1.1f, 0.05f, 0.04f);
        private static readonly Color ImpactColor = new Color(3f, 1.3f, 0.3f);

        // Everything but characters counts as ground.
        private static readonly int GroundMask = ~(1 << CharacterLayer);

        public static void Warn(Vector3 center, float radius, float seconds)
        {
            Create(center, radius, seconds, false);
        }

        public static void Impact(Vector3 center, float radius)
        {
            AudioService.At("slam", center);
            Create(center, radius, ImpactSeconds, true);
        }

        private static void Create(Vector3 center, float radius, float seconds, bool impact)
        {
            if (Application.isBatchMode || TargetSelector.SharedRingMaterial == null) return;
            GameObject go = new GameObject(impact ? "Slam Impact" : "Slam Warning");
            // Vertices are world positions from OnGround, so the holder stays at the origin and
            // adds no offset to them.
            go.transform.position = Vector3.zero;
            GroundTelegraph t = go.AddComponent<GroundTelegraph>();
            t._center = center;
            t._start = Time.time;
            // The 0.05 floor keeps the progress division in Update from dividing by zero or a
            // negative.
            t._seconds = Mathf.Max(0.05f, seconds);
            t._radius = radius;
            t._impact = impact;
            t._outlineMesh = Part(go.transform, "Outline", impact ? ImpactColor : WarnOutline);
            if (!impact)
                t._fillMesh = Part(go.transform, "Fill", WarnFill);
            // Running Update now gives the meshes geometry before the first rendered frame;
            // progress is 0 here, which also builds the warning outline.
            t.Update();
        }

        private void Update()
        {
            float progress = Mathf.Clamp01((Time.time - _start) / _seconds);
            if (_impact)
            {
                // The impact ring sweeps from half to 1.25 times the radius; with radius 4, hit
                // goes from 2 to 5, so the ring spans 1.3–2 at the start and 4.3–5 at the end.
                float hit = _radius * Mathf.Lerp(0.5f, 1.25f, progress);
                BuildRing(_outlineMesh, hit - 0.7f, hit);
            }
            else
            {
                // The outline is fixed geometry: build it once, then only
                // the fill grows toward it.
                if (progress == 0f || _outlineMesh.vertexCount == 0)
                    BuildRing(_outlineMesh, _radius - OutlineWidth, _radius);
                // The fill grows linearly; with seconds 2 and 1 elapsed, the disc reaches half the
                // radius.
                BuildDisc(_fillMesh, _radius * progress);
            }
            // Full progress ends the telegraph, and OnDestroy then frees both meshes.
            if (progress >= 1f) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Meshes made with new are separate objects that destroying the GameObject does not
            // release.
            if (_fillMesh != null) Destroy(_fillMesh);
            if (_outlineMesh != null) Destroy(_outlineMesh);
        }

        /// <summary>Lifted just above the walking surface at (x, z).</summary>
        private Vector3 OnGround(float x, float z)
        {
            float y = _center.y;
            // The ray starts 6 above the center and reaches 14, so it finds ground from 6 above to
            // 8 below; with no hit the point keeps the center's height.
            if (Physics.Raycast(new Vector3(x, _center.y + 6f, z), Vector3.down,
                out RaycastHit hit, 14f, GroundMask, QueryTriggerInteraction.Ignore))
            {
                y = hit.point.y;
            }
            return new Vector3(x, y + Lift, z);
        }

        private Vector3 Point(float angle, float distance)
        {
            return OnGround(_center.x + Mathf.Cos(angle) * distance,
                _center.z + Mathf.Sin(angle) * distance);
        }

        private readonly List<Vector3> _vertices = new List<Vector3>();

        private void BuildDisc(Mesh mesh, float radius)
        {
            _vertices.Clear();
            List<int> triangles = new List<int>();
            // Index 0 is the center; ring r (1 to 6) starts at index 1 + (r − 1) × Segments.
            _vertices.Add(OnGround(_center.x, _center.z));
            for (int ring = 1; ring <= FillRings; ring++)
            {
                float d = radius * ring / FillRings;
                for (int s = 0; s < Segments; s++)
                    _vertices.Add(Point(s * Mathf.PI * 2f / Segments, d));
            }
            for (int s = 0; s < Segments; s++)
            {
                // The modulo wraps the last segment back to index 0 so the circle closes.
                int n = (s + 1) % Segments;
                // Fan from the center to the innermost ring.
                triangles.AddRange(new[] { 0, 1 + n, 1 + s });
            }
            for (int ring = 1; ring < FillRings; ring++)
            {
                int inner = 1 + (ring - 1) * Segments, outer = 1 + ring * Segments;
                for (int s = 0; s < Segments; s++)
                {
                    int n = (s + 1) % Segments;
                    // Two triangles form the quad between neighbouring points of ring r and ring r
                    // + 1.
                    triangles.AddRange(new[] { inner + s, inner + n, outer + s,
                        outer + s, inner + n, outer + n });
                }
            }
            Apply(mesh, triangles);
        }

        private void BuildRing(Mesh mesh, float inner, float outer)
        {
            _vertices.Clear();
            List<int> triangles = new List<int>();
            for (int s = 0; s < Segments; s++)
            {
                float angle = s * Mathf.PI * 2f / Segments;
                // Vertices interleave, inner at 2s and outer at 2s + 1; the inner radius is
                // clamped to 0 so a small impact ring (hit below 0.7) reaches the center instead
                // of folding past it.
                _vertices.Add(Point(angle, Mathf.Max(0f, inner)));
                _vertices.Add(Point(angle, outer));
                var v = s * 2;
                int n = (s + 1) % Segments * 2;
                triangles.AddRange(new[] { v, n, v + 1, v + 1, n, n + 1 });
            }
            Apply(mesh, triangles);
        }

        private void Apply(Mesh mesh, List<int> triangles)
        {
            // Clear drops the old triangle indices before the vertex list is replaced.
            mesh.Clear();
            mesh.SetVertices(_vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }

        private static Mesh Part(Transform parent, string name, Color color)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var mesh = new Mesh { name = "Telegraph " + name };
            // Marks the mesh as rewritten often, since Update rebuilds it every frame.
            mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            // The color goes in a property block so every telegraph shares one material while
            // drawing its own color.
            r.sharedMaterial = TargetSelector.SharedRingMaterial;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var block = new MaterialPropertyBlock();
            block.SetColor(BaseColorId, color);
            r.SetPropertyBlock(block);
            return mesh;
        }
    }
}
