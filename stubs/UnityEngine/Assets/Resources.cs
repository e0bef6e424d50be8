// Stand-in of the engine's Resources: JSON and text assets read from <program folder>/Resources, and objects the host registers by name.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> s_registered = new Dictionary<string, Object>();
        static readonly Dictionary<(string, Type), Object> s_loaded = new Dictionary<(string, Type), Object>();
        static readonly Dictionary<(string, Type), Object> s_placeholders = new Dictionary<(string, Type), Object>();

        /// <summary>Stand-in only: makes an object (prefab, material, clip...) known under a name, for Load and for asset references in JSON.
        /// A GameObject (or a component's GameObject) registered here becomes a prefab: its scripts stop running, its clones run.</summary>
        public static void Register(string name, Object obj)
        {
            if (obj && string.IsNullOrEmpty(obj.name)) obj.name = name;
            if (obj is Component c && c) Root(c.gameObject).MarkAsset();
            if (obj is GameObject go && go) Root(go).MarkAsset();
            s_registered[name] = obj;
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        static Object Load(string path, Type systemTypeInstance)
        {
            var reg = Registered(path, systemTypeInstance);
            if (reg) return reg;
            if (s_loaded.TryGetValue((path, systemTypeInstance), out var cached) && cached) return cached;
            var loaded = ReadAsset(path, systemTypeInstance);
            if (loaded) s_loaded[(path, systemTypeInstance)] = loaded;
            return loaded;
        }

        static GameObject Root(GameObject go)
        {
            while (go.transform.parent != null) go = go.transform.parent.gameObject;
            return go;
        }

        static Object Registered(string name, Type type)
        {
            if (!s_registered.TryGetValue(name, out var reg) || !reg) return null;
            if (type.IsInstanceOfType(reg)) return reg;
            if (reg is GameObject go && typeof(Component).IsAssignableFrom(type)) return go.GetComponent(type);
            if (reg is Component c && type == typeof(GameObject)) return c.gameObject;
            return null;
        }

        static Object ReadAsset(string path, Type type)
        {
            // Files come straight from disk beside the program, as Resources/<path>.txt or
            // Resources/<path>.json; Unity loads only assets packed into the build.
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            if (File.Exists(file + ".txt") && type.IsAssignableFrom(typeof(TextAsset)))
                return new TextAsset(File.ReadAllText(file + ".txt")) { name = Path.GetFileName(path) };
            if (File.Exists(file + ".json"))
            {
                if (type.IsAssignableFrom(typeof(TextAsset)) && !typeof(ScriptableObject).IsAssignableFrom(type))
                    return new TextAsset(File.ReadAllText(file + ".json")) { name = Path.GetFileName(path) };
                // A .json file becomes a ScriptableObject of the requested type, filled field by
                // field; Unity loads ScriptableObjects only from its own serialized assets.
                if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract)
                {
                    var so = (ScriptableObject)Activator.CreateInstance(type, true);
                    JsonConvert.PopulateObject(File.ReadAllText(file + ".json"), so, Serialization.Settings);
                    so.name = Path.GetFileName(path);
                    ScriptableObject.Wake(so);
                    return so;
                }
            }
            return null;
        }

        /// <summary>What a name in an asset's JSON stands for: a registered object, another asset, a blank piece of art, or nothing.</summary>
        internal static Object Resolve(string name, Type type)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var asset = Load(name, type);
            if (asset) return asset;
            if (!IsArt(type)) return null;
            if (s_placeholders.TryGetValue((name, type), out var ph) && ph) return ph;
            ph = type == typeof(Texture2D) ? new Texture2D(1, 1) : (Object)Activator.CreateInstance(type, true);
            ph.name = name;
            return s_placeholders[(name, type)] = ph;
        }

        static bool IsArt(Type t) => t == typeof(Texture2D) || t == typeof(AudioClip) || t == typeof(Material) || t == typeof(Mesh);

        internal static void Reset()
        {
            s_registered.Clear();
            s_loaded.Clear();
            s_placeholders.Clear();
        }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }
}
