// Stands in for Unity's Object.Instantiate: copies a GameObject hierarchy with its components' fields, pointing references inside the copy at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, (Vector3 pos, Quaternion rot)? place)
        {
            if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var asset = original.CloneAsset();
                asset.name = original.name + "(Clone)";
                return asset;
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component src, Component dst)>();
            GameObject copy;
            bool was = Lifecycle.s_building;
            Lifecycle.s_building = true;
            try
            {
                copy = CopyTree(srcGo, map, pairs);
                copy.name = srcGo.name + "(Clone)";
                foreach (var (src, dst) in pairs) CopyFields(src, dst, map);
                if (Object.IsAlive(parent))
                {
                    copy.m_transform.SetParent(parent, worldPositionStays);
                }
                if (place.HasValue)
                {
                    copy.m_transform.rotation = place.Value.rot;
                    copy.m_transform.position = place.Value.pos;
                }
            }
            finally { Lifecycle.s_building = was; }
            if (!was) Lifecycle.RefreshTree(copy);
            return map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name, src.m_transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            go.m_activeSelf = src.m_activeSelf;
            go.layer = src.layer;
            go.tag = src.tag;
            go.hideFlags = src.hideFlags;
            go.m_transform.CopyFrom(src.m_transform);
            map[src] = go;
            map[src.m_transform] = go.m_transform;
            foreach (var c in src.m_components)
            {
                if (c is Transform || !Object.IsAlive(c)) continue;
                Component d;
                try { d = (Component)Activator.CreateInstance(c.GetType(), true); }
                catch (MissingMethodException) { d = (Component)RuntimeHelpers.GetUninitializedObject(c.GetType()); }
                go.Attach(d);
                if (c is Behaviour b) ((Behaviour)d).m_enabled = b.m_enabled;
                map[c] = d;
                pairs.Add((c, d));
            }
            foreach (var ch in src.m_transform.m_children.ToList())
            {
                if (!Object.IsAlive(ch)) continue;
                var cc = CopyTree(ch.m_gameObject, map, pairs);
                cc.m_transform.m_parent = go.m_transform;
                go.m_transform.m_children.Add(cc.m_transform);
            }
            return go;
        }

        // Engine bookkeeping that a copy gets fresh, not copied.
        static readonly HashSet<Type> s_engineTypes = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(RectTransform) };

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != null && !s_engineTypes.Contains(t) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly) yield return f;
        }

        // Copies the fields Unity would keep in a copy: values, object references, lists and arrays of them and
        // [Serializable] classes, whatever their visibility; readonly and [NonSerialized] fields and other reference
        // fields (caches, dictionaries, delegates, runtime listeners) stay as the copy's constructor made them.
        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            foreach (var f in Fields(src.GetType()))
            {
                // Every field that is not readonly is copied, so a private field without
                // [SerializeField] carries over into the copy here, unlike Unity, whose copy
                // leaves such a field at its default.
                if (f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                var v = f.GetValue(src);
                if (!Copyable(f.FieldType, v)) continue;
                f.SetValue(dst, CopyValue(v, map, 0));
            }
        }

        static bool Copyable(Type t, object v)
        {
            if (t.IsValueType || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            // A UnityEvent field is left as the copy's constructor made it, so listeners set in
            // the inspector are lost, unlike Unity, which serializes an event's persistent
            // listeners into the copy.
            if (typeof(UnityEventBase).IsAssignableFrom(t) || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.IsArray) return t.GetArrayRank() == 1 && Copyable(t.GetElementType(), null);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Copyable(t.GetGenericArguments()[0], null);
            // A field declared as object is copied when its current value's type is copyable,
            // unlike Unity, which does not serialize plain object fields unless they carry
            // [SerializeReference].
            if (t == typeof(object) && v != null) return Copyable(v.GetType(), null);
            return t.IsClass && !t.IsAbstract && t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace?.StartsWith("System") ?? false);
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case string _: return v;
                case Object o: return map.TryGetValue(o, out var c) ? c : o;
                case Array a:
                {
                    var r = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) r.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                    return r;
                }
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                {
                    var r = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var x in l) r.Add(CopyValue(x, map, depth + 1));
                    return r;
                }
            }
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum) return v;
            if (depth > 8) return v;
            // structs and [Serializable] classes: field by field
            object copy = t.IsValueType ? v : RuntimeHelpers.GetUninitializedObject(t);
            if (t.IsValueType && !HasReferences(t)) return v;
            for (var bt = t; bt != null && bt != typeof(object) && bt != typeof(ValueType); bt = bt.BaseType)
                foreach (var f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var fv = f.GetValue(v);
                    f.SetValue(copy, Copyable(f.FieldType, fv) ? CopyValue(fv, map, depth + 1) : fv);
                }
            return copy;
        }

        static readonly Dictionary<Type, bool> s_hasRefs = new Dictionary<Type, bool>();
        static bool HasReferences(Type t)
        {
            if (s_hasRefs.TryGetValue(t, out var r)) return r;
            s_hasRefs[t] = false;
            r = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Any(f => !f.FieldType.IsPrimitive && !f.FieldType.IsEnum && (!f.FieldType.IsValueType || HasReferences(f.FieldType)));
            s_hasRefs[t] = r;
            return r;
        }
    }
}
