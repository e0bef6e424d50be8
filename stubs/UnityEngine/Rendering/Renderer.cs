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
        public bool isVisible => false;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public int sortingOrder { get; set; }
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set => _materials = value == null ? new Material[0] : new[] { value };
        }

        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = value == null ? new Material[0] : (Material[])value.Clone(); }

        /// <summary>The renderer's own copy of its first material, made on first use as the engine does.</summary>
        public Material material
        {
            get
            {
                if (_materials.Length > 0 && _materials[0] != null && !_materials[0].name.EndsWith(" (Instance)"))
                    _materials[0] = new Material(_materials[0]) { name = _materials[0].name + " (Instance)" };
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }

        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }

        public bool HasPropertyBlock() => _blocks.Count > 0;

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

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public bool updateWhenOffscreen { get; set; }
    }


    public sealed class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public Vector2 textureScale { get; set; } = Vector2.one;
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Gradient colorGradient { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }

        public int positionCount
        {
            get => _positions.Length;
            set => System.Array.Resize(ref _positions, System.Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < System.Math.Min(positions.Length, _positions.Length); i++) _positions[i] = positions[i];
        }
        public int GetPositions(Vector3[] positions)
        {
            int n = System.Math.Min(positions.Length, _positions.Length);
            System.Array.Copy(_positions, positions, n);
            return n;
        }
    }

    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
