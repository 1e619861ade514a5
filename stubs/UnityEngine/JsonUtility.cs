// Stands in for Unity's UnityEngine.JsonUtility: JSON of an object's public and [SerializeField] fields (nested [Serializable] classes, lists and arrays), as Unity's serializer picks them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// ToJson writes the serializable fields through Utf8JsonWriter, base classes first;
    /// UnityEngine.Object references are written as an instanceID object, and a null nested class
    /// is written as a new instance. FromJson and FromJsonOverwrite parse with JsonDocument and set
    /// only the fields whose property is present and can be read as the field's type, so any other
    /// field keeps its old value. A nested class is filled in place, and an instanceID is resolved
    /// through Object.s_live.
    /// </summary>
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                WriteObject(w, obj);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object o = Activator.CreateInstance(type, true);
            using (var doc = Parse(json)) Fill(o, doc.RootElement);
            return o;
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrEmpty(json)) return;
            using (var doc = Parse(json)) Fill(objectToOverwrite, doc.RootElement);
        }

        static JsonDocument Parse(string json)
        {
            try { return JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        // The fields Unity serializes: public or [SerializeField], not static, const, readonly or [NonSerialized], of a type it can write.
        static IEnumerable<FieldInfo> Fields(Type t)
        {
            var list = new List<FieldInfo>();
            var chain = new List<Type>();
            for (var b = t; b != null && b != typeof(object) && b != typeof(Object) && b != typeof(ValueType); b = b.BaseType) chain.Insert(0, b);
            foreach (var b in chain)
                foreach (var f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    if (!Serializable(f.FieldType)) continue;
                    list.Add(f);
                }
            return list;
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) { var e = t.GetGenericArguments()[0]; return !IsList(e) && Serializable(e); }
            if (t.IsGenericType || t.IsAbstract || t.IsInterface || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.Namespace == "UnityEngine") return t.IsValueType;
            return t.IsDefined(typeof(SerializableAttribute), false) && (t.IsValueType || t.IsClass);
        }
        static bool IsList(Type t) => t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>));

        static void WriteObject(Utf8JsonWriter w, object o)
        {
            w.WriteStartObject();
            foreach (var f in Fields(o.GetType()))
            {
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(o), f.FieldType);
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object v, Type t)
        {
            if (typeof(Object).IsAssignableFrom(t))
            {
                w.WriteStartObject();
                w.WriteNumber("instanceID", v is Object uo && uo != null ? uo.GetInstanceID() : 0);
                w.WriteEndObject();
                return;
            }
            if (t == typeof(string)) { w.WriteStringValue((string)v ?? ""); return; }
            if (t.IsEnum) { w.WriteNumberValue(Convert.ToInt64(v)); return; }
            switch (v)
            {
                case bool b: w.WriteBooleanValue(b); return;
                case float f: w.WriteNumberValue(f); return;
                case double d: w.WriteNumberValue(d); return;
                case decimal m: w.WriteNumberValue(m); return;
                case char c: w.WriteNumberValue(c); return;
                case ulong ul: w.WriteNumberValue(ul); return;
                case sbyte _: case byte _: case short _: case ushort _: case int _: case uint _: case long _:
                    w.WriteNumberValue(Convert.ToInt64(v)); return;
            }
            if (IsList(t))
            {
                var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                w.WriteStartArray();
                if (v != null) foreach (var x in (IEnumerable)v) WriteValue(w, x, et);
                w.WriteEndArray();
                return;
            }
            // a nested class is written even when null, as a fresh one (Unity has no null for them)
            WriteObject(w, v ?? Activator.CreateInstance(t, true));
        }

        static void Fill(object o, JsonElement e)
        {
            if (e.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
            foreach (var f in Fields(o.GetType()))
            {
                if (!e.TryGetProperty(f.Name, out var p)) continue;
                if (TryRead(p, f.FieldType, f.GetValue(o), out var v)) f.SetValue(o, v);
            }
        }

        static bool TryRead(JsonElement p, Type t, object current, out object value)
        {
            value = null;
            try
            {
                if (typeof(Object).IsAssignableFrom(t))
                {
                    if (p.ValueKind == JsonValueKind.Object && p.TryGetProperty("instanceID", out var id) && id.GetInt32() != 0
                        && Object.s_live.TryGetValue(id.GetInt32(), out var uo) && t.IsInstanceOfType(uo)) { value = uo; return true; }
                    return true;
                }
                if (t == typeof(string))
                {
                    if (p.ValueKind == JsonValueKind.String) { value = p.GetString(); return true; }
                    if (p.ValueKind == JsonValueKind.Number || p.ValueKind == JsonValueKind.True || p.ValueKind == JsonValueKind.False) { value = p.GetRawText(); return true; }
                    return false;
                }
                if (t == typeof(bool))
                {
                    if (p.ValueKind == JsonValueKind.True || p.ValueKind == JsonValueKind.False) { value = p.GetBoolean(); return true; }
                    if (p.ValueKind == JsonValueKind.Number) { value = p.GetDouble() != 0; return true; }
                    return false;
                }
                if (t.IsEnum)
                {
                    if (p.ValueKind == JsonValueKind.Number) { value = Enum.ToObject(t, p.GetInt64()); return true; }
                    return false;
                }
                if (t.IsPrimitive || t == typeof(decimal))
                {
                    if (p.ValueKind != JsonValueKind.Number) return false;
                    value = t == typeof(float) ? (object)p.GetSingle() : t == typeof(double) ? p.GetDouble() : t == typeof(decimal) ? p.GetDecimal()
                        : Convert.ChangeType(p.GetDouble(), t, System.Globalization.CultureInfo.InvariantCulture);
                    return true;
                }
                if (IsList(t))
                {
                    if (p.ValueKind != JsonValueKind.Array) return false;
                    var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                    var items = new List<object>();
                    foreach (var x in p.EnumerateArray())
                        items.Add(TryRead(x, et, null, out var xv) ? xv : (et.IsValueType ? Activator.CreateInstance(et) : null));
                    if (t.IsArray)
                    {
                        var a = Array.CreateInstance(et, items.Count);
                        for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i);
                        value = a;
                    }
                    else
                    {
                        var l = (IList)Activator.CreateInstance(t);
                        foreach (var x in items) l.Add(x);
                        value = l;
                    }
                    return true;
                }
                if (p.ValueKind != JsonValueKind.Object) return false;
                var target = current ?? Activator.CreateInstance(t, true);
                Fill(target, p);
                value = target;
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidOperationException || ex is OverflowException) { return false; }
        }
    }
}
