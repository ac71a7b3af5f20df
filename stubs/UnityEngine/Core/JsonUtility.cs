// Stand-in for the Unity engine's JsonUtility with Unity's rules: public and [SerializeField] fields (not properties,
// not [NonSerialized], static or readonly), nested [Serializable] types, arrays and List<T>, enums as numbers. Written from this program's calls only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using UnityEngine.Serialization;
namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var t = obj.GetType();
            if (t.IsPrimitive || t == typeof(string) || t.IsArray || obj is IList) return "{}";
            var sb = new StringBuilder(); WriteObject(sb, obj, t, 0);
            return prettyPrint ? JsonSerializer.Serialize(JsonDocument.Parse(sb.ToString()).RootElement, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) : sb.ToString();
        }
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (type.IsPrimitive || type == typeof(string) || type.IsArray || typeof(IList).IsAssignableFrom(type) || type.IsAbstract) throw new ArgumentException("JSON must represent an object type.");
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException($"Cannot deserialize JSON to new instances of type '{type.Name}.'");
            var root = Parse(json);
            var o = New(type); Populate(ref o, type, root, 0); return o;
        }
        static JsonElement Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) throw new ArgumentException("JSON parse error: The document is empty.");
            try
            {
                using var d = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                if (d.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                return d.RootElement.Clone();
            }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
        }

        static object New(Type t) => t.IsValueType ? Activator.CreateInstance(t)
            : t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) is { } c ? c.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
        static IEnumerable<FieldInfo> Fields(Type t)
        {
            var chain = new List<Type>(); for (var x = t; x != null && x != typeof(object) && x != typeof(ValueType) && x != typeof(MonoBehaviour) && x != typeof(ScriptableObject) && x != typeof(Object); x = x.BaseType) chain.Insert(0, x);
            return chain.SelectMany(x => x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)).Where(Cloner.Serialized).Where(f => Supported(f.FieldType));
        }
        static bool Supported(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Supported(t.GetElementType()) && !t.GetElementType().IsArray;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) { var e = t.GetGenericArguments()[0]; return Supported(e) && !e.IsArray; }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>)) return false;
            return !t.IsAbstract && !t.IsInterface && !typeof(Delegate).IsAssignableFrom(t) && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(IDictionary).IsAssignableFrom(t);
        }

        static void WriteObject(StringBuilder sb, object o, Type t, int depth)
        {
            sb.Append('{'); bool first = true;
            foreach (var f in Fields(t))
            {
                if (depth >= 10 && !(f.FieldType.IsPrimitive || f.FieldType == typeof(string) || f.FieldType.IsEnum)) continue;
                if (!first) sb.Append(','); first = false;
                Str(sb, f.Name); sb.Append(':'); WriteValue(sb, f.GetValue(o), f.FieldType, depth + 1);
            }
            sb.Append('}');
        }
        static void WriteValue(StringBuilder sb, object v, Type t, int depth)
        {
            if (t == typeof(string)) Str(sb, (string)v ?? "");
            else if (t == typeof(bool)) sb.Append((bool)v ? "true" : "false");
            else if (t == typeof(float) || t == typeof(double)) { var d = Convert.ToDouble(v, CultureInfo.InvariantCulture); var s = t == typeof(float) ? ((float)v).ToString("R", CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture); if (double.IsFinite(d) && s.IndexOfAny(new[] { '.', 'E' }) < 0) s += ".0"; sb.Append(double.IsFinite(d) ? s : "0.0"); }
            else if (t.IsEnum) sb.Append(Convert.ToInt64(v, CultureInfo.InvariantCulture));
            else if (t == typeof(char)) sb.Append((int)(char)v);
            else if (t.IsPrimitive) sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
            else if (typeof(Object).IsAssignableFrom(t)) sb.Append("{\"instanceID\":").Append(v is Object uo && uo ? uo.GetInstanceID() : 0).Append('}');
            else if (t.IsArray || typeof(IList).IsAssignableFrom(t))
            {
                var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0]; sb.Append('['); int i = 0;
                if (v != null) foreach (var x in (IList)v) { if (i++ > 0) sb.Append(','); WriteValue(sb, x, et, depth); }
                sb.Append(']');
            }
            else WriteObject(sb, v ?? New(t), t, depth);
        }
        static void Str(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (var c in s)
                switch (c)
                {
                    case '"': sb.Append("\\\""); break; case '\\': sb.Append("\\\\"); break; case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break; case '\t': sb.Append("\\t"); break; case '\b': sb.Append("\\b"); break; case '\f': sb.Append("\\f"); break;
                    default: if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c); break;
                }
            sb.Append('"');
        }

        static void Populate(ref object o, Type t, JsonElement e, int depth)
        {
            foreach (var f in Fields(t))
            {
                if (!e.TryGetProperty(f.Name, out var v))
                {
                    var old = f.GetCustomAttributes<FormerlySerializedAsAttribute>().FirstOrDefault(a => e.TryGetProperty(a.oldName, out _));
                    if (old == null) continue; e.TryGetProperty(old.oldName, out v);
                }
                if (Read(v, f.FieldType, f.GetValue(o), depth + 1, out var r)) f.SetValue(o, r);
            }
        }
        static bool Read(JsonElement v, Type t, object current, int depth, out object r)
        {
            r = null;
            try
            {
                if (t == typeof(string)) { if (v.ValueKind != JsonValueKind.String) return false; r = v.GetString(); return true; }
                if (t == typeof(bool)) { if (v.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return false; r = v.GetBoolean(); return true; }
                if (t.IsPrimitive || t.IsEnum)
                {
                    if (v.ValueKind != JsonValueKind.Number) return false;
                    var bt = t.IsEnum ? Enum.GetUnderlyingType(t) : t;
                    object n = bt == typeof(float) || bt == typeof(double) ? v.GetDouble() : v.TryGetInt64(out var l) ? l : v.TryGetUInt64(out var u) ? u : (long)v.GetDouble();
                    r = bt == typeof(char) ? (char)Convert.ToInt32(n) : Convert.ChangeType(n, bt, CultureInfo.InvariantCulture);
                    if (t.IsEnum) r = Enum.ToObject(t, r); return true;
                }
                if (typeof(Object).IsAssignableFrom(t)) return false;
                if (t.IsArray || typeof(IList).IsAssignableFrom(t))
                {
                    if (v.ValueKind != JsonValueKind.Array) return false;
                    var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                    var items = v.EnumerateArray().Select(x => Read(x, et, null, depth, out var y) ? y : (et.IsValueType ? Activator.CreateInstance(et) : null)).ToList();
                    if (t.IsArray) { var a = Array.CreateInstance(et, items.Count); for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i); r = a; }
                    else { var l = (IList)Activator.CreateInstance(t); foreach (var x in items) l.Add(x); r = l; }
                    return true;
                }
                if (v.ValueKind != JsonValueKind.Object || depth > 10) return false;
                var o = t.IsValueType && current != null ? current : New(t);
                Populate(ref o, t, v, depth); r = o; return true;
            }
            catch (Exception ex) when (ex is FormatException or OverflowException or InvalidCastException) { return false; }
        }
    }
}
