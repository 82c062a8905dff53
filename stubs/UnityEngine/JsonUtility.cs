// Stand-in for the Unity engine: JsonUtility (public and [SerializeField] fields over Newtonsoft) and the small part of
// Unity.Serialization.Json the game calls (JsonSerialization with user adapters).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    /// Unity's field rules: instance fields that are public or [SerializeField], not [NonSerialized], not readonly,
    /// declared below the engine's Object/Component/ScriptableObject classes. Properties are never serialized.
    internal sealed class UnityFieldResolver : DefaultContractResolver
    {
        readonly bool m_NullsAsDefault;
        internal static readonly UnityFieldResolver JsonUtilityRules = new UnityFieldResolver(true);
        internal static readonly UnityFieldResolver PlainRules = new UnityFieldResolver(false);
        UnityFieldResolver(bool nullsAsDefault) { m_NullsAsDefault = nullsAsDefault; }

        static bool IsEngineBase(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) ||
            t == typeof(MonoBehaviour) || t == typeof(ScriptableObject) || t == typeof(object) || t == typeof(ValueType);

        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            var chain = new List<Type>();
            for (Type t = type; t != null && !IsEngineBase(t); t = t.BaseType) chain.Add(t);
            chain.Reverse();
            foreach (var t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || f.IsDefined(typeof(CompilerGeneratedAttribute), false)) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    var ft = f.FieldType;
                    // Dictionary fields and fields of classes without [Serializable] pass this
                    // filter and are written by Newtonsoft, and UnityEngine.Object references are
                    // dropped entirely, whereas JsonUtility skips the first two and writes an
                    // Object reference as its instanceID.
                    if (typeof(Delegate).IsAssignableFrom(ft) || typeof(Object).IsAssignableFrom(ft) || ft.IsPointer) continue;
                    yield return f;
                }
        }

        protected override JsonObjectContract CreateObjectContract(Type objectType)
        {
            var c = base.CreateObjectContract(objectType);
            if (c.DefaultCreator == null && !objectType.IsAbstract && !objectType.IsInterface)
                c.DefaultCreator = () => RuntimeHelpers.GetUninitializedObject(objectType);
            return c;
        }

        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            var list = new List<JsonProperty>();
            foreach (var f in SerializedFields(type))
            {
                var p = base.CreateProperty(f, MemberSerialization.Fields);
                p.PropertyName = f.Name;
                p.UnderlyingName = f.Name;
                p.Readable = p.Writable = true;
                p.Ignored = false;
                p.Required = Required.Default;
                p.DefaultValueHandling = DefaultValueHandling.Include;
                p.NullValueHandling = m_NullsAsDefault ? NullValueHandling.Include : (NullValueHandling?)null;
                p.Converter = null;
                if (m_NullsAsDefault) p.ValueProvider = new DefaultingProvider(p.ValueProvider, f.FieldType);
                list.Add(p);
            }
            return list;
        }

        // JsonUtility has no null: a null string is written as "", a null list/array as [], a null class as its defaults.
        sealed class DefaultingProvider : IValueProvider
        {
            readonly IValueProvider m_Inner; readonly Type m_Type;
            public DefaultingProvider(IValueProvider inner, Type type) { m_Inner = inner; m_Type = type; }
            public void SetValue(object target, object value) { if (value != null || !m_Type.IsValueType) m_Inner.SetValue(target, value); }
            public object GetValue(object target)
            {
                var v = m_Inner.GetValue(target);
                if (v != null) return v;
                if (m_Type == typeof(string)) return "";
                if (m_Type.IsArray) return Array.CreateInstance(m_Type.GetElementType(), 0);
                if (m_Type.IsAbstract || m_Type.IsInterface) return null;
                if (m_Type.IsGenericType && m_Type.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(m_Type);
                if (m_Type.IsClass && m_Type.IsDefined(typeof(SerializableAttribute), false) && m_Type.GetConstructor(Type.EmptyTypes) != null)
                    return Activator.CreateInstance(m_Type);
                return null;
            }
        }
    }

    public static class JsonUtility
    {
        static JsonSerializerSettings Settings() => new JsonSerializerSettings
        {
            ContractResolver = UnityFieldResolver.JsonUtilityRules,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            FloatParseHandling = FloatParseHandling.Double,
            TypeNameHandling = TypeNameHandling.None,
        };

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            // A top-level array or list is written here as a plain JSON array, while JsonUtility
            // supports only objects at the top level and gives "{}" for those.
            if (obj == null) return "";
            var serializer = JsonSerializer.Create(Settings());
            var sw = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);
            using (var w = new JsonTextWriter(sw) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
                serializer.Serialize(w, obj);
            return sw.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            if (string.IsNullOrWhiteSpace(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            try { return JsonConvert.DeserializeObject(json, type, Settings()); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrWhiteSpace(json)) return;
            try { JsonConvert.PopulateObject(json, objectToOverwrite, Settings()); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
    }
}

namespace Unity.Serialization.Json
{
    public interface IJsonAdapter { }
    public interface IJsonAdapter<TValue> : IJsonAdapter
    {
        void Serialize(in JsonSerializationContext<TValue> context, TValue value);
        TValue Deserialize(in JsonDeserializationContext<TValue> context);
    }

    public struct JsonSerializationParameters
    {
        public List<IJsonAdapter> UserDefinedAdapters { get; set; }
        public bool Minified { get; set; }
    }

    /// The writer an adapter receives.
    public readonly struct JsonWriterRef
    {
        readonly Newtonsoft.Json.JsonWriter m_Writer;
        internal JsonWriterRef(Newtonsoft.Json.JsonWriter writer) { m_Writer = writer; }
        public void WriteValueLiteral(string value) => m_Writer.WriteRawValue(value);
    }

    public readonly struct SerializedValueView
    {
        readonly JToken m_Token;
        internal SerializedValueView(JToken token) { m_Token = token; }
        public double AsDouble() => m_Token.Type == JTokenType.String
            ? double.Parse((string)m_Token, System.Globalization.CultureInfo.InvariantCulture) : m_Token.Value<double>();
        public override string ToString() => m_Token.Type == JTokenType.String ? (string)m_Token : m_Token.ToString(Formatting.None);
    }

    public readonly struct JsonSerializationContext<T>
    {
        public JsonWriterRef Writer { get; }
        internal JsonSerializationContext(JsonWriterRef writer) { Writer = writer; }
    }

    public readonly struct JsonDeserializationContext<T>
    {
        public SerializedValueView SerializedValue { get; }
        internal JsonDeserializationContext(SerializedValueView value) { SerializedValue = value; }
    }

    public static class JsonSerialization
    {
        sealed class AdapterConverter<T> : JsonConverter
        {
            readonly IJsonAdapter<T> m_Adapter;
            public AdapterConverter(IJsonAdapter<T> adapter) { m_Adapter = adapter; }
            public override bool CanConvert(Type objectType) => objectType == typeof(T);
            public override void WriteJson(Newtonsoft.Json.JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
                => m_Adapter.Serialize(new JsonSerializationContext<T>(new JsonWriterRef(writer)), (T)value);
            public override object ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
                => m_Adapter.Deserialize(new JsonDeserializationContext<T>(new SerializedValueView(JToken.Load(reader))));
        }

        static JsonSerializerSettings Settings(JsonSerializationParameters parameters)
        {
            var s = new JsonSerializerSettings
            {
                ContractResolver = UnityEngine.UnityFieldResolver.PlainRules,
                ObjectCreationHandling = ObjectCreationHandling.Replace,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                FloatParseHandling = FloatParseHandling.Double,
                Formatting = parameters.Minified ? Formatting.None : Formatting.Indented,
            };
            if (parameters.UserDefinedAdapters != null)
                foreach (var a in parameters.UserDefinedAdapters)
                    foreach (var itf in a.GetType().GetInterfaces())
                        if (itf.IsGenericType && itf.GetGenericTypeDefinition() == typeof(IJsonAdapter<>))
                            s.Converters.Add((JsonConverter)Activator.CreateInstance(
                                typeof(AdapterConverter<>).MakeGenericType(itf.GetGenericArguments()[0]), a));
            return s;
        }

        public static string ToJson<T>(T value, JsonSerializationParameters parameters = default)
            => JsonConvert.SerializeObject(value, typeof(T), Settings(parameters));
        public static T FromJson<T>(string json, JsonSerializationParameters parameters = default)
            => JsonConvert.DeserializeObject<T>(json, Settings(parameters));
    }
}
