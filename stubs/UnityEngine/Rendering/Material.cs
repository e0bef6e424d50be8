// Stand-in of the engine's materials and shaders: property values stored and read back.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
                return id;
            }
        }

        /// <summary>Every shader name is known here: the same Shader object per name.</summary>
        public static Shader Find(string name)
        {
            lock (s_shaders)
            {
                if (!s_shaders.TryGetValue(name, out var s)) s_shaders[name] = s = new Shader { name = name };
                return s;
            }
        }
    }

    public sealed class Material : Object
    {
        readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();

        Material() : this(Shader.Find("Universal Render Pipeline/Lit")) { }

        public Material(Shader shader)
        {
            this.shader = shader;
            _values[Shader.PropertyToID("_BaseColor")] = Color.white;
            _values[Shader.PropertyToID("_Color")] = Color.white;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            enableInstancing = source.enableInstancing;
            foreach (var kv in source._values) _values[kv.Key] = kv.Value;
            _keywords.UnionWith(source._keywords);
        }

        internal override Object CloneObject() => new Material(this);

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public bool enableInstancing { get; set; }
        public Color color { get => GetColor("_Color"); set { SetColor("_Color", value); SetColor("_BaseColor", value); } }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => _values.ContainsKey(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => _values.ContainsKey(nameID);

        public void SetColor(string name, Color value) => _values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => _values[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => _values.TryGetValue(nameID, out var v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) => _values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => _values.TryGetValue(nameID, out var v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetTexture(string name, Texture value) => _values[Shader.PropertyToID(name)] = value;
        public Texture GetTexture(string name) => _values.TryGetValue(Shader.PropertyToID(name), out var v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public bool isEmpty => _values.Count == 0;
        public void Clear() => _values.Clear();
        internal void CopyFrom(MaterialPropertyBlock other) { foreach (var kv in other._values) _values[kv.Key] = kv.Value; }

        public void SetColor(string name, Color value) => _values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => _values[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => _values.TryGetValue(nameID, out var v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) => _values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public float GetFloat(int nameID) => _values.TryGetValue(nameID, out var v) && v is float f ? f : 0f;
        public void SetTexture(int nameID, Texture value) => _values[nameID] = value;
    }
}
