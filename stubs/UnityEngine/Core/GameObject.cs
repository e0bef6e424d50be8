// Stand-in of the engine's GameObject: a named node holding components, active or not.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        readonly List<Component> _components = new List<Component>();
        readonly Transform _transform;
        bool _activeSelf = true;

        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, while Unity throws when a tag that is not in its tag list
        /// is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform();
            Attach(_transform);
            EngineLoop.Register(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !destroyed && !isAsset && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy);

        /// <summary>A prefab registered with Resources: outside the world, so its scripts don't run; its clones do.</summary>
        internal bool isAsset;
        internal bool InAsset => isAsset || (_transform.parent != null && _transform.parent.gameObject.InAsset);

        /// <summary>Active along its parents, counting a prefab as active: what component searches look at.</summary>
        bool ActiveInTree => _activeSelf && !destroyed && (_transform.parent == null || _transform.parent.gameObject.ActiveInTree);

        internal void MarkAsset()
        {
            if (isAsset) return;
            bool was = activeInHierarchy;
            isAsset = true;
            if (was) Lifecycle.HierarchyChanged(this, false);
        }

        internal List<Component> ComponentList() => _components;
        internal void Attach(Component c) { c.owner = this; _components.Add(c); }
        internal void Detach(Component c) => _components.Remove(c);

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (activeInHierarchy != was) Lifecycle.HierarchyChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return _transform;
            Lifecycle.AddRequired(this, type);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy) Lifecycle.Activate(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in _components) if (c is T t && !c.destroyed) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in _components) if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        T[] Own<T>() => _components.Where(c => !c.destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            CollectChildren(this, includeInactive, list);
            return list.ToArray();
        }

        static void CollectChildren<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.ActiveInTree) return;
            list.AddRange(go.Own<T>());
            foreach (var child in go._transform.ChildList()) CollectChildren(child.gameObject, includeInactive, list);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = _transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.ActiveInTree)
                {
                    var found = t.gameObject.Own<T>();
                    if (found.Length > 0) return found[0];
                }
            return default;
        }

        /// <summary>A plain object with a mesh holder, a renderer and a collider of the shape.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The mesh gets only a name and no vertices, unlike Unity's primitives, which carry
            // the shape's geometry.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule) go.AddComponent<CapsuleCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }
    }

    /// <summary>
    /// Unity's enum also has Cylinder (2), Plane (4) and Quad (5), which do not exist here.
    /// </summary>
    public enum PrimitiveType { Sphere, Capsule, Cube = 3 }
}
