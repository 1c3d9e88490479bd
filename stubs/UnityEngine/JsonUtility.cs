// Stand-in for Unity's JsonUtility, with its rules: public fields and [SerializeField] fields, nested [Serializable]
// classes and structs, List<T> and arrays; no properties, no dictionaries; a null string is written as "", a null list as [].
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj, bool prettyPrint = false) =>
            obj == null ? "" : Write(obj, obj.GetType()).ToJsonString(new JsonSerializerOptions { WriteIndented = prettyPrint, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            var node = JsonNode.Parse(json) as JsonObject ?? throw new ArgumentException("JSON parse error: not an object.");
            // Any type is built here with its constructor, MonoBehaviour and ScriptableObject
            // subclasses included. Unity's FromJson throws an ArgumentException for those and
            // needs FromJsonOverwrite instead.
            return (T)Fill(Activator.CreateInstance(typeof(T), true), node);
        }

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            var chain = new List<Type>();
            for (; t != null && t != typeof(object); t = t.BaseType) chain.Insert(0, t);
            return chain.SelectMany(c => c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(f => !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && Serializable(f.FieldType));
        }

        static bool Serializable(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsArray && Serializable(t.GetElementType())
            || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0])
            || t.IsSerializable && !t.IsGenericType || t.Namespace == "UnityEngine" && t.IsValueType;

        static Type ItemType(Type t) => t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];

        static JsonNode Write(object value, Type type)
        {
            if (type == typeof(string)) return JsonValue.Create((string)value ?? "");
            if (type == typeof(bool)) return JsonValue.Create((bool)value);
            if (type.IsEnum) return JsonValue.Create(Convert.ToInt64(value));
            if (type == typeof(float)) return JsonValue.Create((float)value);
            if (type == typeof(double)) return JsonValue.Create((double)value);
            if (type.IsPrimitive) return JsonNode.Parse(Convert.ToString(value, CultureInfo.InvariantCulture));
            if (type.IsArray || type.IsGenericType)
                return new JsonArray(((IEnumerable)value ?? Array.Empty<object>()).Cast<object>().Select(v => Write(v, ItemType(type))).ToArray());
            value ??= Activator.CreateInstance(type, true);
            var o = new JsonObject();
            foreach (var f in Fields(type)) o[f.Name] = Write(f.GetValue(value), f.FieldType);
            return o;
        }

        static object Read(JsonNode node, Type type)
        {
            if (node == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(string)) return node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>() : node.ToJsonString();
            if (type == typeof(bool)) return node.GetValueKind() == JsonValueKind.True;
            if (type.IsEnum) return Enum.ToObject(type, Convert.ToInt64(node.ToJsonString(), CultureInfo.InvariantCulture));
            if (type.IsPrimitive) return Convert.ChangeType(double.Parse(node.ToJsonString().Trim('"'), CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
            if (type.IsArray || type.IsGenericType)
            {
                var items = node.AsArray().Select(n => Read(n, ItemType(type))).ToList();
                if (!type.IsArray) { var list = (IList)Activator.CreateInstance(type); items.ForEach(i => list.Add(i)); return list; }
                var array = Array.CreateInstance(type.GetElementType(), items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                return array;
            }
            return Fill(Activator.CreateInstance(type, true), node.AsObject());
        }

        static object Fill(object target, JsonObject node)
        {
            foreach (var f in Fields(target.GetType()))
                if (node.TryGetPropertyValue(f.Name, out var v)) f.SetValue(target, Read(v, f.FieldType));
            return target;
        }
    }
}
