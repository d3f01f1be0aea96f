// Stand-in for the Unity engine (UnityEngine): the deep copy Object.Instantiate makes of a GameObject hierarchy; a plain stand-in so the mod's code runs; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    // Copies every GameObject of the hierarchy and every field of their components. A reference to an
    // object inside the hierarchy is re-pointed to its copy; other Unity objects (prefabs, materials,
    // meshes) stay shared. Arrays and lists are copied element by element; a plain class held in a
    // public or [SerializeField] field is copied as Unity serializes it; other collections and
    // delegates, and [NonSerialized] fields, keep the value the new component was constructed with.
    internal static partial class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> Fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, bool> PlainStructs = new Dictionary<Type, bool>();

        internal static GameObject CloneGameObject(GameObject original, Transform parent, bool worldStays,
            Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component from, Component to)>();
            GameObject copy = Build(original, map, pairs);
            copy.name = original.name + "(Clone)";

            var memo = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            foreach ((Component from, Component to) in pairs)
            {
                // Every instance field is copied here, including private ones without
                // [SerializeField]; only [NonSerialized] fields are skipped. Unity's Instantiate
                // copies only serialized fields, so in Unity a private unserialized field of the
                // clone keeps the value its initializer gave it.
                CopyFields(from, to, from.GetType(), typeof(Component), map, memo);
            }

            Transform t = copy.transform;
            Transform o = original.transform;
            t.SetParentQuiet(parent);
            if (position.HasValue)
            {
                t.position = position.Value;
                t.rotation = rotation ?? Quaternion.identity;
            }
            else if (parent == null || worldStays)
            {
                t.position = o.position;
                t.rotation = o.rotation;
                if (parent != null)
                {
                    Vector3 world = o.lossyScale;
                    Vector3 ps = parent.lossyScale;
                    t.localScale = new Vector3(ps.x != 0f ? world.x / ps.x : world.x, ps.y != 0f ? world.y / ps.y : world.y,
                        ps.z != 0f ? world.z / ps.z : world.z);
                }
            }

            if (copy.activeInHierarchy)
            {
                Activation.Activate(copy);
            }
            return copy;
        }

        private static GameObject Build(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(source.name);
            go.layer = source.layer;
            go.tag = source.tag;
            go.SetActiveQuiet(source.activeSelf);
            map[source] = go;

            Transform from = source.transform;
            Transform to = go.transform;
            map[from] = to;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;

            foreach (Component c in source.Components)
            {
                if (c is Transform)
                {
                    continue;
                }
                var copy = (Component)Activator.CreateInstance(c.GetType(), nonPublic: true);
                copy.Attach(go);
                go.Components.Add(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }

            foreach (Transform child in from.m_Children)
            {
                GameObject childCopy = Build(child.gameObject, map, pairs);
                childCopy.transform.SetParentQuiet(to);
            }
            return go;
        }

        // The instance fields of type and its bases, down to (not including) stop.
        private static FieldInfo[] FieldsOf(Type type, Type stop)
        {
            if (Fields.TryGetValue(type, out FieldInfo[] cached))
            {
                return cached;
            }
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != stop && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            }
            cached = list.ToArray();
            Fields[type] = cached;
            return cached;
        }

        private static void CopyFields(object from, object to, Type type, Type stop, Dictionary<Object, Object> map,
            Dictionary<object, object> memo)
        {
            foreach (FieldInfo field in FieldsOf(type, stop))
            {
                if (field.IsDefined(typeof(NonSerializedAttribute), false))
                {
                    continue;
                }
                object value = field.GetValue(from);
                if (TryCopy(value, Serialized(field), map, memo, out object copied))
                {
                    field.SetValue(to, copied);
                }
            }
        }

        private static bool Serialized(FieldInfo field) =>
            !field.IsDefined(typeof(NonSerializedAttribute), false) && (field.IsPublic || field.IsDefined(typeof(SerializeField), true));

        private static bool TryCopy(object value, bool serialized, Dictionary<Object, Object> map,
            Dictionary<object, object> memo, out object result)
        {
            result = value;
            if (value == null)
            {
                return true;
            }
            if (value is Object obj)
            {
                result = map.TryGetValue(obj, out Object mapped) ? mapped : obj;
                return true;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is decimal || value is Type)
            {
                return true;
            }
            if (value is Delegate)
            {
                return false;
            }
            if (type.IsValueType)
            {
                if (IsPlainStruct(type))
                {
                    return true;
                }
                // The boxed value is already a copy: its reference fields are fixed in place.
                CopyFields(value, value, type, typeof(ValueType), map, memo);
                return true;
            }
            if (memo.TryGetValue(value, out object done))
            {
                result = done;
                return true;
            }
            if (value is Array array)
            {
                if (array.Rank != 1)
                {
                    result = array.Clone();
                    return true;
                }
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                memo[value] = copy;
                for (int i = 0; i < array.Length; i++)
                {
                    object item = array.GetValue(i);
                    copy.SetValue(TryCopy(item, serialized, map, memo, out object c) ? c : item, i);
                }
                result = copy;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                memo[value] = list;
                foreach (object item in (IList)value)
                {
                    list.Add(TryCopy(item, serialized, map, memo, out object c) ? c : item);
                }
                result = list;
                return true;
            }
            if (!serialized || (type.Namespace != null && type.Namespace.StartsWith("System", StringComparison.Ordinal)))
            {
                return false;
            }
            // A plain class is copied here whether or not it is marked [Serializable], and the
            // memo makes two fields that held one instance share one copy. Unity serializes only
            // [Serializable] classes and writes each field's object out by value, so in Unity such
            // fields get separate copies.
            object instance = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, nonPublic: true)
                : RuntimeHelpers.GetUninitializedObject(type);
            memo[value] = instance;
            foreach (FieldInfo field in FieldsOf(type, typeof(object)))
            {
                object item = field.GetValue(value);
                if (!field.IsDefined(typeof(NonSerializedAttribute), false) && TryCopy(item, Serialized(field), map, memo, out object c))
                {
                    field.SetValue(instance, c);
                }
            }
            result = instance;
            return true;
        }

        // A struct with no reference inside (Vector3, Quaternion, Color...) is copied as it is.
        private static bool IsPlainStruct(Type type)
        {
            if (PlainStructs.TryGetValue(type, out bool plain))
            {
                return plain;
            }
            PlainStructs[type] = true;
            plain = true;
            foreach (FieldInfo field in FieldsOf(type, typeof(ValueType)))
            {
                Type ft = field.FieldType;
                if (ft.IsPrimitive || ft.IsEnum || ft == typeof(decimal) || ft == typeof(string))
                {
                    continue;
                }
                if (!ft.IsValueType || !IsPlainStruct(ft))
                {
                    plain = false;
                    break;
                }
            }
            PlainStructs[type] = plain;
            return plain;
        }
    }
}
