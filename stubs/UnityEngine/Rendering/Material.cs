// Stand-in of the engine's materials and shaders: colour properties stored and read back.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Shader
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
                return id;
            }
        }
    }

    /// <summary>A lit material: it has the pipeline's _BaseColor and the older _Color, both white.</summary>
    public sealed class Material : Object
    {
        readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>
        {
            [Shader.PropertyToID("_BaseColor")] = Color.white,
            [Shader.PropertyToID("_Color")] = Color.white,
        };

        /// <summary>
        /// No new Material can be made outside this class, while Unity's Material has public
        /// constructors that take a Shader or another Material.
        /// </summary>
        Material() { }

        internal override Object CloneObject()
        {
            var copy = new Material();
            foreach (var kv in _colors) copy._colors[kv.Key] = kv.Value;
            return copy;
        }

        public bool HasProperty(int nameID) => _colors.ContainsKey(nameID);
        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out var c) ? c : default;
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();

        public void Clear() => _colors.Clear();
        internal void CopyFrom(MaterialPropertyBlock other) { foreach (var kv in other._colors) _colors[kv.Key] = kv.Value; }
        public void SetColor(string name, Color value) => _colors[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => _colors[nameID] = value;
    }
}
