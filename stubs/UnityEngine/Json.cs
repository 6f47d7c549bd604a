// Stand-in for Unity's JsonUtility (stubs/): writes and reads an object's public fields (and
// those marked [SerializeField]) as JSON, with nested serializable classes, structs, arrays and
// lists, as the TORMERO plugins store their settings, ghosts and profiles. Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public static class JsonUtility
    {
        static IEnumerable<FieldInfo> Fields(Type t) => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)));

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint })) Write(w, obj);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        static void Write(Utf8JsonWriter w, object value)
        {
            switch (value)
            {
                case null: w.WriteNullValue(); return;
                case string s: w.WriteStringValue(s); return;
                case bool b: w.WriteBooleanValue(b); return;
                case float f: w.WriteNumberValue(f); return;
                case double d: w.WriteNumberValue(d); return;
                case Enum e: w.WriteNumberValue(Convert.ToInt64(e)); return;
                case int or long or short or byte or uint: w.WriteNumberValue(Convert.ToInt64(value)); return;
                // A list or array passed straight to ToJson is written here as a JSON array,
                // whereas Unity's ToJson writes "{}" for a top-level array or list.
                case IList list: w.WriteStartArray(); foreach (var item in list) Write(w, item); w.WriteEndArray(); return;
            }
            w.WriteStartObject();
            foreach (var f in Fields(value.GetType())) { w.WritePropertyName(f.Name); Write(w, f.GetValue(value)); }
            w.WriteEndObject();
        }

        /// <summary>Reads an object; text of "null" gives null, and bad JSON throws ArgumentException.</summary>
        public static T FromJson<T>(string json)
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            // A root that is an array or a number gives default here, while Unity's FromJson
            // throws an ArgumentException saying the JSON must represent an object type.
            using (doc) return doc.RootElement.ValueKind == JsonValueKind.Object ? (T)Read(doc.RootElement, typeof(T)) : default;
        }

        static object Read(JsonElement e, Type t)
        {
            if (e.ValueKind == JsonValueKind.Null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t == typeof(string)) return e.GetString();
            if (t == typeof(bool)) return e.GetBoolean();
            if (t == typeof(float)) return e.GetSingle();
            if (t == typeof(double)) return e.GetDouble();
            if (t.IsEnum) return Enum.ToObject(t, e.GetInt64());
            if (t.IsPrimitive) return Convert.ChangeType(e.GetInt64(), t, CultureInfo.InvariantCulture);
            if (t.IsArray)
            {
                var items = e.EnumerateArray().Select(x => Read(x, t.GetElementType())).ToArray();
                var array = Array.CreateInstance(t.GetElementType(), items.Length);
                Array.Copy(items, array, items.Length); return array;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (var x in e.EnumerateArray()) list.Add(Read(x, t.GetGenericArguments()[0]));
                return list;
            }
            object o = Activator.CreateInstance(t, true);
            foreach (var f in Fields(t)) if (e.TryGetProperty(f.Name, out var p)) f.SetValue(o, Read(p, f.FieldType));
            return o;
        }
    }
}
