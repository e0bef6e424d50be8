// Stand-in of the engine's Object: names, lifetime, cloning and the null comparison of destroyed objects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        static int s_nextId;
        int _id = System.Threading.Interlocked.Increment(ref s_nextId);
        string _name = "";
        internal bool destroyed;

        /// <summary>
        /// The name stays readable and writable after Destroy here; Unity throws when a destroyed
        /// object's members such as name are used.
        /// </summary>
        public virtual string name { get => _name; set => _name = value; }

        /// <summary>A copy of a plain asset (not a GameObject, component or ScriptableObject) for Instantiate.</summary>
        internal virtual Object CloneObject()
        {
            var copy = (Object)MemberwiseClone();
            copy._id = System.Threading.Interlocked.Increment(ref s_nextId);
            copy.destroyed = false;
            return copy;
        }
        public HideFlags hideFlags { get; set; }

        static bool IsNull(Object o) => (object)o == null || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(a, b)) return true;
            if ((object)b == null) return IsNull(a);
            if ((object)a == null) return IsNull(b);
            return false;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => _id;
        public override string ToString() => IsNull(this) ? "null" : $"{name} ({GetType().FullName})";

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
            => (T)Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Cloner.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Cloner.Clone(original, parent, true, position, rotation);

        /// <summary>Destroys at the end of the frame (or once <paramref name="t"/> seconds have passed).</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            EngineLoop.QueueDestroy(obj, Time.timeAsDouble + t);
        }

        /// <summary>Scenes are never unloaded here, so every object already outlives a scene load.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindAnyObjectByType<T>() where T : Object => FindActive<T>().FirstOrDefault();

        static IEnumerable<T> FindActive<T>() where T : Object
        {
            foreach (var go in EngineLoop.AllGameObjects())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) yield return g;
                foreach (var c in go.ComponentList())
                    if (c is T t) yield return t;
            }
            foreach (var so in EngineLoop.AllScriptableObjects())
                if (so is T t) yield return t;
        }
    }

    /// <summary>
    /// Only two of Unity's HideFlags values exist here; Unity also defines the separate flags that
    /// HideAndDontSave combines.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
}
