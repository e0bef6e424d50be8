// Stand-in of the engine's renderers: settings and materials stored, nothing drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        readonly Dictionary<int, MaterialPropertyBlock> _blocks = new Dictionary<int, MaterialPropertyBlock>();
        Material[] _materials = new Material[0];

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set => _materials = value == null ? new Material[0] : new[] { value };
        }

        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = value == null ? new Material[0] : (Material[])value.Clone(); }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.Clear();
            if (_blocks.TryGetValue(materialIndex, out var b)) properties.CopyFrom(b);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { _blocks.Remove(materialIndex); return; }
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            _blocks[materialIndex] = copy;
        }
    }

    public class MeshRenderer : Renderer { }

    /// <summary>
    /// An empty body: Unity's SkinnedMeshRenderer has members of its own, such as sharedMesh and
    /// bones, that this stub lacks.
    /// </summary>
    public class SkinnedMeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public Vector2 textureScale { get; set; } = new Vector2(1f, 1f);
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }

        public int positionCount
        {
            get => _positions.Length;
            set => System.Array.Resize(ref _positions, System.Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < System.Math.Min(positions.Length, _positions.Length); i++) _positions[i] = positions[i];
        }
    }

    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, ShadowsOnly = 3 }
}
