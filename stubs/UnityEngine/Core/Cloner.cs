// Stand-in of the engine's Instantiate: copies a GameObject tree and its components' fields, pointing references inside the tree at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            switch (original)
            {
                case GameObject go:
                    return CloneTree(go, parent, worldSpace, position, rotation, null);
                case Component c:
                    var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                    CloneTree(c.gameObject, parent, worldSpace, position, rotation, map);
                    return (Object)map[c];
                case ScriptableObject so:
                    var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                    CopyFields(so, copy, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
                    copy.name = so.name + "(Clone)";
                    ScriptableObject.Wake(copy);
                    return copy;
                default:
                    var clone = original.CloneObject();
                    clone.name = original.name + "(Clone)";
                    return clone;
            }
        }

        static GameObject CloneTree(GameObject original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation,
            Dictionary<object, object> map)
        {
            map ??= new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var root = CopyNode(original, map, true);
            root.name = original.name + "(Clone)";
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component src && !(src is Transform)) CopyFields(src, (Component)pair.Value, map);

            var t = root.transform;
            if (parent != null) t.SetParent(parent, false);
            if ((parent == null || worldSpace) && position == null)
            {
                t.position = original.transform.position;
                t.rotation = original.transform.rotation;
            }
            if (position != null) t.SetPositionAndRotation(position.Value, rotation ?? Quaternion.identity);
            root.SetActive(original.activeSelf);
            return root;
        }

        static GameObject CopyNode(GameObject src, Dictionary<object, object> map, bool isRoot)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            if (isRoot || !src.activeSelf) go.SetActive(false);
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (var c in src.ComponentList())
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
                if (c is Behaviour b) ((Behaviour)copy).enabled = b.enabled;
            }
            foreach (var child in src.transform.ChildList())
            {
                var cc = CopyNode(child.gameObject, map, false);
                cc.transform.SetParent(go.transform, false);
            }
            return go;
        }

        static bool IsEngineBase(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour)
            || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject) || t == typeof(object);

        /// <summary>Copies the instance fields (serialized and private), remapping references that point inside the clone.
        /// Serialized [Serializable] class values are copied too; other objects stay the clone's own.</summary>
        internal static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth = 0)
        {
            for (var type = src.GetType(); type != null && !IsEngineBase(type); type = type.BaseType)
                foreach (var f in type.GetFields(Fields))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    bool serialized = f.IsPublic || f.IsDefined(typeof(SerializeField), false);
                    var value = f.GetValue(src);
                    if (value == null || value is string || f.FieldType.IsValueType) f.SetValue(dst, value);
                    else if (value is Object o) f.SetValue(dst, map.TryGetValue(o, out var mapped) ? mapped : o);
                    else if (value is Array arr) f.SetValue(dst, CopyArray(arr, map));
                    else if (value is IList list && value.GetType().IsGenericType) f.SetValue(dst, CopyList(list, map));
                    else if (serialized && depth < 8 && value.GetType().IsDefined(typeof(SerializableAttribute), false))
                    {
                        var copy = s_memberwiseClone.Invoke(value, null);
                        CopyFields(value, copy, map, depth + 1);
                        f.SetValue(dst, copy);
                    }
                }
        }

        static readonly MethodInfo s_memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        static object Remap(object v, Dictionary<object, object> map)
            => v is Object o && map.TryGetValue(o, out var mapped) ? mapped : v;

        static Array CopyArray(Array arr, Dictionary<object, object> map)
        {
            var copy = (Array)arr.Clone();
            // An array of more than one dimension, which Unity does not serialize, is still cloned
            // here, shallowly and with its object references not remapped; in Unity the clone
            // keeps the value its own field initializers gave it.
            if (!arr.GetType().GetElementType().IsValueType && arr.Rank == 1)
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
            return copy;
        }

        static IList CopyList(IList list, Dictionary<object, object> map)
        {
            var copy = (IList)Activator.CreateInstance(list.GetType());
            foreach (var item in list) copy.Add(Remap(item, map));
            return copy;
        }
    }
}
