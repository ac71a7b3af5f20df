// Stand-in for the Unity converters of Newtonsoft.Json (Newtonsoft.Json-for-Unity.Converters): it registers
// itself before the first scene loads, and an engine vector or quaternion then travels as its fields (x, y, z,
// w), both ways. Written from this program's calls only (the page's NoteData and Vector3Message, the avatar
// configuration's shape joints).
using System;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Newtonsoft.Json.UnityConverters
{
    public static class UnityConverterInitializer
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        internal static void Init() => JsonConvert.DefaultSettings = () => new JsonSerializerSettings { Converters = { new FieldsConverter() } };
    }

    sealed class FieldsConverter : JsonConverter
    {
        public override bool CanConvert(Type type) => type == typeof(Vector3) || type == typeof(Quaternion);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            foreach (var f in Fields(value.GetType()))
            {
                writer.WritePropertyName(f.Name);
                writer.WriteValue((float)f.GetValue(value));
            }
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type type, object existing, JsonSerializer serializer)
        {
            var json = JObject.Load(reader);
            object value = Activator.CreateInstance(type);
            foreach (var f in Fields(type))
                if (json[f.Name] is JToken field) f.SetValue(value, field.ToObject<float>());
            return value;
        }

        static FieldInfo[] Fields(Type type) => type.GetFields(BindingFlags.Public | BindingFlags.Instance);
    }
}
