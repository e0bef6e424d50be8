// Stand-in of the engine's script messages: finds Awake, OnEnable... on each type once and calls them in the engine's order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static MethodInfo Find(Type type, string message)
        {
            lock (s_methods)
            {
                if (s_methods.TryGetValue((type, message), out var m)) return m;
                for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                {
                    m = t.GetMethod(message, Flags, null, Type.EmptyTypes, null);
                    if (m != null) break;
                }
                s_methods[(type, message)] = m;
                return m;
            }
        }

        /// <summary>Calls the message if the type has it; an exception is logged as the engine does.</summary>
        internal static void Send(object target, string message)
        {
            var m = Find(target.GetType(), message);
            if (m == null) return;
            using var scope = EngineLoop.ContextScope.Enter();
            try
            {
                var result = m.Invoke(target, null);
                // Any message that returns an enumerator, Update included, is started as a
                // coroutine here; Unity allows that for Start but reports a coroutine Update as a
                // script error.
                if (result is System.Collections.IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void Activate(Component c)
        {
            if (c.destroyed) return;
            if (!c.awoken)
            {
                c.awoken = true;
                Send(c, "Awake");
                if (c.destroyed || !c.gameObject.activeInHierarchy) return;
            }
            if (c is Behaviour b && b.enabled) Enable(b);
        }

        internal static void Enable(Behaviour b)
        {
            if (!b.awoken) { Activate(b); return; }
            if (b.onEnabledCalled) return;
            b.onEnabledCalled = true;
            EngineLoop.AddBehaviour(b);
            Send(b, "OnEnable");
        }

        internal static void Disable(Behaviour b)
        {
            if (!b.onEnabledCalled) return;
            b.onEnabledCalled = false;
            EngineLoop.RemoveBehaviour(b);
            Send(b, "OnDisable");
        }

        static void Deactivate(Component c)
        {
            if (c is Behaviour b) Disable(b);
            if (c is MonoBehaviour mb) mb.StopAllCoroutines();
        }

        /// <summary>The object became active or inactive in the hierarchy: tells it and its children.</summary>
        internal static void HierarchyChanged(GameObject go, bool active)
        {
            foreach (var t in Tree(go))
            {
                if (!t.gameObject.activeSelf) continue;
                foreach (var c in t.gameObject.ComponentList().ToArray())
                {
                    if (active) { if (t.gameObject.activeInHierarchy) Activate(c); }
                    else Deactivate(c);
                }
            }
        }

        internal static IEnumerable<Transform> Tree(GameObject go)
        {
            var list = new List<Transform>();
            void Walk(Transform t)
            {
                list.Add(t);
                foreach (var c in t.ChildList()) Walk(c);
            }
            Walk(go.transform);
            return list;
        }

        /// <summary>Adds first what [RequireComponent] on the type names, when missing.</summary>
        internal static void AddRequired(GameObject go, Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in req.types)
                    if (t != null && t != typeof(Transform) && go.GetComponent(t) == null) go.AddComponent(t);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    var tree = Tree(go).Select(t => t.gameObject).ToList();
                    foreach (var g in tree)
                        foreach (var c in g.ComponentList().ToArray()) Deactivate(c);
                    foreach (var g in tree)
                    {
                        foreach (var c in g.ComponentList().ToArray())
                        {
                            if (c.awoken) Send(c, "OnDestroy");
                            c.destroyed = true;
                        }
                        g.destroyed = true;
                        EngineLoop.Unregister(g);
                    }
                    go.transform.parent?.ChildList().Remove(go.transform);
                    break;
                case Transform t:
                    // Destroying a Transform destroys its whole GameObject here, whereas Unity
                    // refuses to destroy a Transform, logs an error and keeps the object.
                    DestroyNow(t.gameObject);
                    break;
                case Component comp:
                    Deactivate(comp);
                    if (comp.awoken) Send(comp, "OnDestroy");
                    comp.destroyed = true;
                    comp.gameObject?.Detach(comp);
                    break;
                case ScriptableObject so:
                    Send(so, "OnDisable");
                    Send(so, "OnDestroy");
                    so.destroyed = true;
                    EngineLoop.Unregister(so);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }
    }
}
