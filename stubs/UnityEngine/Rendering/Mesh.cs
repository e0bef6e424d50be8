// Stand-in of the engine's meshes: vertex data kept in memory, drawn nowhere.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Vector3[] _normals = new Vector3[0];
        Color[] _colors = new Color[0];
        Vector2[] _uv = new Vector2[0];
        int[] _triangles = new int[0];

        public int vertexCount => _vertices.Length;
        public Bounds bounds { get; private set; }

        public void MarkDynamic() { }

        public void Clear()
        {
            _vertices = new Vector3[0];
            _normals = new Vector3[0];
            _colors = new Color[0];
            _uv = new Vector2[0];
            _triangles = new int[0];
        }

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void SetColors(List<Color> inColors) => _colors = inColors.ToArray();
        /// <summary>
        /// Channels other than 0 are dropped, unlike Unity, which keeps several UV channels per
        /// mesh.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) _uv = uvs.ToArray(); }
        /// <summary>
        /// The submesh argument is ignored and bounds stay as they were until RecalculateBounds,
        /// whereas Unity writes that submesh and by default recalculates bounds.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) => _triangles = triangles.ToArray();

        /// <summary>Face normals summed per vertex from the triangles.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int i = 0; i + 2 < _triangles.Length; i += 3)
            {
                int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
                var face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            _normals = n.Select(v => v.normalized).ToArray();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
