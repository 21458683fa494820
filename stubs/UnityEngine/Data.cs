// Stand-in for the Unity engine (UnityEngine): JsonUtility with Unity's field rules over System.Text.Json, and PlayerPrefs kept in a file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Public instance fields of [Serializable] types, arrays and List&lt;T&gt; of them; no properties.
    /// Fields missing from the JSON keep the values the constructor gave them.
    /// </summary>
    public static class JsonUtility
    {
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var options = new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream, options)) Write(writer, obj.GetType(), obj);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static T FromJson<T>(string json)
        {
            using (var doc = JsonDocument.Parse(json)) return (T)Read(doc.RootElement, typeof(T));
        }

        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            // Only public fields are taken here, while Unity's JsonUtility also writes and reads
            // private fields marked [SerializeField].
            foreach (var f in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && Supported(f.FieldType)) yield return f;
        }

        private static Type ElementOf(Type t) =>
            t.IsArray ? t.GetElementType()
            : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0]
            : null;

        /// <summary>Arrays of arrays, dictionaries and other library types are left out, as Unity leaves them.</summary>
        private static bool Supported(Type t)
        {
            Type e = ElementOf(t);
            if (e != null) return ElementOf(e) == null && Supported(e);
            return t == typeof(string) || t.IsPrimitive || t.IsEnum
                || t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract && !t.IsGenericType && t.Assembly != typeof(object).Assembly;
        }

        private static void Write(Utf8JsonWriter w, Type t, object v)
        {
            Type e = ElementOf(t);
            if (t == typeof(string)) w.WriteStringValue((string)v ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)v);
            else if (t == typeof(float)) w.WriteNumberValue((float)v);
            else if (t == typeof(double)) w.WriteNumberValue((double)v);
            else if (t.IsPrimitive || t.IsEnum) w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture));
            else if (e != null)
            {
                w.WriteStartArray();
                if (v != null) foreach (object item in (IList)v) Write(w, e, item);
                w.WriteEndArray();
            }
            else
            {
                object o = v ?? Activator.CreateInstance(t, true);
                w.WriteStartObject();
                foreach (var f in Fields(t))
                {
                    w.WritePropertyName(f.Name);
                    Write(w, f.FieldType, f.GetValue(o));
                }
                w.WriteEndObject();
            }
        }

        private static object Read(JsonElement json, Type t)
        {
            Type e = ElementOf(t);
            if (t == typeof(string)) return json.GetString();
            if (t == typeof(bool)) return json.GetBoolean();
            if (t.IsEnum) return Enum.ToObject(t, json.GetInt64());
            if (t == typeof(float) || t == typeof(double)) return Convert.ChangeType(json.GetDouble(), t, CultureInfo.InvariantCulture);
            if (t.IsPrimitive) return Convert.ChangeType(json.GetInt64(), t, CultureInfo.InvariantCulture);
            if (e != null)
            {
                var items = new List<object>();
                foreach (var item in json.EnumerateArray()) items.Add(Read(item, e));
                if (t.IsArray)
                {
                    var array = Array.CreateInstance(e, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    return array;
                }
                var list = (IList)Activator.CreateInstance(t);
                foreach (object item in items) list.Add(item);
                return list;
            }
            object o = Activator.CreateInstance(t, true);
            foreach (var f in Fields(t))
                if (json.TryGetProperty(f.Name, out JsonElement value) && value.ValueKind != JsonValueKind.Null)
                    f.SetValue(o, Read(value, f.FieldType));
            return o;
        }
    }

    /// <summary>Kept in playerprefs.json under Application.persistentDataPath, read on first use and written on every change.</summary>
    public static class PlayerPrefs
    {
        private sealed class Store
        {
            public Dictionary<string, int> ints = new Dictionary<string, int>();
            public Dictionary<string, float> floats = new Dictionary<string, float>();
        }

        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };
        private static Store store;

        static PlayerPrefs()
        {
            Host.Resetting += () => store = null;
        }

        private static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

        private static Store Prefs =>
            store ?? (store = File.Exists(FilePath) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath), options) : new Store());

        public static float GetFloat(string key, float defaultValue) =>
            Prefs.floats.TryGetValue(key, out float value) ? value : defaultValue;

        public static void SetFloat(string key, float value)
        {
            Prefs.ints.Remove(key);
            Prefs.floats[key] = value;
            Save();
        }

        public static void SetInt(string key, int value)
        {
            Prefs.floats.Remove(key);
            Prefs.ints[key] = value;
            Save();
        }

        public static bool HasKey(string key) => Prefs.ints.ContainsKey(key) || Prefs.floats.ContainsKey(key);

        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Prefs, options));
        }
    }
}
