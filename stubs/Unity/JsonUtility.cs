// Stand-in for the Unity engine (UnityEngine.JsonUtility): JSON to the serialized fields of [Serializable] classes, over System.Text.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Maps JSON onto the serialized fields (public or [SerializeField]) of a type: numbers, bools, strings
    /// (a string stays a string), enums (as numbers), nested [Serializable] classes and structs, arrays and
    /// List&lt;T&gt;. Fields the JSON does not name keep their values; unknown names are ignored.
    /// </summary>
    public static class JsonUtility
    {
        private const int MaxDepth = 10;

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        private static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            using (JsonDocument doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }))
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                {
                    throw new ArgumentException("JSON must represent an object type.");
                }
                object target = NewInstance(type);
                Populate(target, type, doc.RootElement, 0);
                return target;
            }
        }

        private static object NewInstance(Type type)
        {
            if (type.IsValueType)
            {
                return Activator.CreateInstance(type);
            }
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);
        }

        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            List<Type> chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                chain.Insert(0, t);
            }
            foreach (Type t in chain)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsInitOnly)
                    {
                        continue;
                    }
                    if (f.IsPublic || f.IsDefined(typeof(SerializeField), true))
                    {
                        yield return f;
                    }
                }
            }
        }

        private static void Populate(object target, Type type, JsonElement obj, int depth)
        {
            foreach (FieldInfo f in Fields(type))
            {
                if (!obj.TryGetProperty(f.Name, out JsonElement value))
                {
                    continue;
                }
                if (Convert(value, f.FieldType, f.GetValue(target), depth, out object converted))
                {
                    f.SetValue(target, converted);
                }
            }
        }

        /// <summary>Converts a JSON value to the field type; false leaves the field as it is.</summary>
        private static bool Convert(JsonElement v, Type t, object current, int depth, out object result)
        {
            result = null;
            if (depth > MaxDepth)
            {
                return false;
            }
            if (t == typeof(string))
            {
                switch (v.ValueKind)
                {
                    case JsonValueKind.String:
                        result = v.GetString();
                        return true;
                    case JsonValueKind.Number:
                    case JsonValueKind.True:
                    case JsonValueKind.False:
                        result = v.GetRawText();
                        return true;
                    default:
                        return false;
                }
            }
            if (t.IsEnum)
            {
                if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long ev))
                {
                    result = Enum.ToObject(t, ev);
                    return true;
                }
                return false;
            }
            if (t == typeof(bool))
            {
                if (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False)
                {
                    result = v.GetBoolean();
                    return true;
                }
                return false;
            }
            if (t.IsPrimitive || t == typeof(decimal))
            {
                double d;
                if (v.ValueKind == JsonValueKind.Number)
                {
                    d = v.GetDouble();
                }
                else if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
                {
                    d = parsed;
                }
                else
                {
                    return false;
                }
                if (t == typeof(char))
                {
                    result = (char)(int)d;
                }
                else if (t == typeof(float) || t == typeof(double) || t == typeof(decimal))
                {
                    result = System.Convert.ChangeType(d, t, CultureInfo.InvariantCulture);
                }
                else
                {
                    result = System.Convert.ChangeType(Math.Truncate(d), t, CultureInfo.InvariantCulture);
                }
                return true;
            }
            // Arrays and lists nest here, because each element is converted through this same
            // method, so an array of arrays or a list of lists gets filled. Unity's serializer
            // does not serialize such nested collections and leaves those fields alone.
            if (t.IsArray)
            {
                if (v.ValueKind != JsonValueKind.Array)
                {
                    return false;
                }
                Type et = t.GetElementType();
                List<object> items = ReadItems(v, et, depth);
                Array array = Array.CreateInstance(et, items.Count);
                for (int i = 0; i < items.Count; i++)
                {
                    array.SetValue(items[i], i);
                }
                result = array;
                return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                if (v.ValueKind != JsonValueKind.Array)
                {
                    return false;
                }
                IList list = (IList)Activator.CreateInstance(t);
                foreach (object item in ReadItems(v, t.GetGenericArguments()[0], depth))
                {
                    list.Add(item);
                }
                result = list;
                return true;
            }
            if (typeof(Object).IsAssignableFrom(t) || typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract)
            {
                return false;
            }
            if (v.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            // Any concrete class or struct named by a field gets filled here, whether or not its
            // type carries [Serializable]. Unity serializes a nested custom class or struct only
            // when its type has that attribute.
            object nested = current ?? NewInstance(t);
            Populate(nested, t, v, depth + 1);
            result = nested;
            return true;
        }

        private static List<object> ReadItems(JsonElement array, Type et, int depth)
        {
            List<object> items = new List<object>();
            foreach (JsonElement e in array.EnumerateArray())
            {
                items.Add(Convert(e, et, null, depth + 1, out object item) ? item : (et.IsValueType ? Activator.CreateInstance(et) : null));
            }
            return items;
        }
    }
}
