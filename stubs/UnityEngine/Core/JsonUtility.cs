// Stand-in for Unity's engine (UnityEngine): JsonUtility with Unity's rules, handed on to Newtonsoft.Json:
// public and [SerializeField] fields (no properties, no static/readonly/[NonSerialized]) of the object and of
// nested [Serializable] types, base class first in declaration order; lists and arrays; enums as numbers;
// no dictionaries; null strings, lists and nested objects written as empty ones; missing fields keep defaults.
#pragma warning disable SYSLIB0050
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static partial class JsonUtility
    {
        /// <summary>
        /// Nesting has no depth limit here; Unity's serializer stops descending at ten levels of
        /// nested serializable fields.
        /// </summary>
        static readonly JsonSerializerSettings s_settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            NullValueHandling = NullValueHandling.Include,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            FloatFormatHandling = FloatFormatHandling.Symbol,
        };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var serializer = JsonSerializer.Create(s_settings);
            var sw = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);
            using (var writer = new JsonTextWriter(sw) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
                serializer.Serialize(writer, obj, obj.GetType());
            return sw.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            return JsonConvert.DeserializeObject(json, type, s_settings);
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null) return;
            JsonConvert.PopulateObject(json, objectToOverwrite, s_settings);
        }

        sealed class UnityContractResolver : DefaultContractResolver
        {
            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var contract = base.CreateObjectContract(objectType);
                if (contract.DefaultCreator == null && !objectType.IsAbstract)
                    contract.DefaultCreator = () => System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(objectType);
                return contract;
            }

            protected override JsonContract CreateContract(Type objectType)
            {
                // Unity's own and the game's serializable types are objects of their fields, never arrays or strings.
                if (IsCustom(objectType)) return CreateObjectContract(objectType);
                return base.CreateContract(objectType);
            }

            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
                var props = new List<JsonProperty>();
                foreach (Type t in chain)
                {
                    if (t.Assembly == typeof(Object).Assembly && (t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject)))
                        continue;
                    var fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .OrderBy(f => f.MetadataToken);
                    foreach (var f in fields)
                    {
                        if (!IsSerializedField(f)) continue;
                        var p = new JsonProperty
                        {
                            PropertyName = f.Name,
                            UnderlyingName = f.Name,
                            PropertyType = f.FieldType,
                            DeclaringType = t,
                            ValueProvider = new UnityValueProvider(f),
                            Readable = true,
                            Writable = true,
                        };
                        if (props.All(x => x.PropertyName != p.PropertyName)) props.Add(p);
                    }
                }
                return props;
            }

            internal static bool IsSerializedField(FieldInfo f)
            {
                if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) return false;
                if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) return false;
                // Any compiler-named field is skipped, so an auto-property marked [field:
                // SerializeField] is left out here, while Unity serializes its backing field.
                if (f.Name.Contains('<')) return false;
                return IsSerializableType(f.FieldType, true);
            }

            static bool IsSerializableType(Type t, bool allowCollection)
            {
                if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
                if (allowCollection && t.IsArray && t.GetArrayRank() == 1) return IsSerializableType(t.GetElementType(), false);
                if (allowCollection && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0], false);
                return IsCustom(t);
            }

            internal static bool IsCustom(Type t)
            {
                if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsArray || t.IsAbstract || t.IsInterface) return false;
                if (typeof(Object).IsAssignableFrom(t) || typeof(Delegate).IsAssignableFrom(t)) return false;
                if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;
                if (t.IsValueType && t.Namespace == "UnityEngine") return true;
                return (t.Attributes & TypeAttributes.Serializable) != 0;
            }
        }

        sealed class UnityValueProvider : IValueProvider
        {
            readonly FieldInfo _field;
            public UnityValueProvider(FieldInfo field) { _field = field; }

            public void SetValue(object target, object value) => _field.SetValue(target, value);

            public object GetValue(object target)
            {
                object value = _field.GetValue(target);
                if (value != null) return value;
                Type t = _field.FieldType;
                if (t == typeof(string)) return "";
                if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
                if (t.IsGenericType || (!t.IsAbstract && t != _field.DeclaringType))
                {
                    try { return Activator.CreateInstance(t, true); }
                    catch (MissingMethodException) { return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t); }
                }
                return null;
            }
        }
    }
}
