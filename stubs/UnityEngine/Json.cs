// Stand-in for the Unity engine (UnityEngine): JsonUtility.FromJson filling serialized fields by name; a plain stand-in so the mod's code runs; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace UnityEngine
{
    public static partial class JsonUtility
    {
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            if (type.IsPrimitive || type == typeof(string) || type.IsArray)
            {
                throw new ArgumentException("JSON must represent an object type.");
            }
            using JsonDocument document = JsonDocument.Parse(json);
            object target = New(type);
            Fill(target, type, document.RootElement);
            return target;
        }

        private static object New(Type type) =>
            type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, nonPublic: true)
                : RuntimeHelpers.GetUninitializedObject(type);

        // The public and [SerializeField] fields, by name; what the JSON does not name is left as it is.
        private static void Fill(object target, Type type, JsonElement element)
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                return;
            }
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsDefined(typeof(NonSerializedAttribute), false) || field.IsInitOnly || !(field.IsPublic || field.IsDefined(typeof(SerializeField), true)))
                    {
                        continue;
                    }
                    if (element.TryGetProperty(field.Name, out JsonElement value))
                    {
                        field.SetValue(target, Read(value, field.FieldType, field.GetValue(target)));
                    }
                }
            }
        }

        private static object Read(JsonElement value, Type type, object current)
        {
            if (type == typeof(string))
            {
                return value.ValueKind == JsonValueKind.String ? value.GetString() : value.ValueKind == JsonValueKind.Null ? null : value.GetRawText();
            }
            if (type == typeof(bool))
            {
                return value.ValueKind == JsonValueKind.True || (value.ValueKind == JsonValueKind.Number && value.GetDouble() != 0d);
            }
            if (type.IsEnum)
            {
                return Enum.ToObject(type, value.ValueKind == JsonValueKind.Number ? value.GetInt64() : 0L);
            }
            if (type.IsPrimitive || type == typeof(decimal))
            {
                double number = value.ValueKind == JsonValueKind.Number ? value.GetDouble()
                    : value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : 0d;
                return Convert.ChangeType(number, type, CultureInfo.InvariantCulture);
            }
            if (type.IsArray)
            {
                Type item = type.GetElementType();
                if (value.ValueKind != JsonValueKind.Array)
                {
                    return Array.CreateInstance(item, 0);
                }
                var array = Array.CreateInstance(item, value.GetArrayLength());
                int i = 0;
                foreach (JsonElement element in value.EnumerateArray())
                {
                    array.SetValue(Read(element, item, null), i++);
                }
                return array;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type item = type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(type);
                if (value.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement element in value.EnumerateArray())
                    {
                        list.Add(Read(element, item, null));
                    }
                }
                return list;
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                // References to engine objects are not carried by JSON text.
                return current;
            }
            if (value.ValueKind != JsonValueKind.Object)
            {
                return current;
            }
            // A nested class field is filled here whether or not its type is marked
            // [Serializable]; Unity's JsonUtility reads a nested plain class only when it is
            // [Serializable] and otherwise leaves the field as it was.
            object nested = current ?? New(type);
            Fill(nested, type, value);
            return nested;
        }
    }
}
