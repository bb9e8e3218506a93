// Stand-in for UnityEngine.JsonUtility: Unity's rules (public and [SerializeField] fields, no properties, no dictionaries).
using System;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static partial class JsonUtility
    {
        sealed class UnityFieldsResolver : DefaultContractResolver
        {
            protected override System.Collections.Generic.List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var list = new System.Collections.Generic.List<MemberInfo>();
                // Fields that hold a UnityEngine.Object are dropped here. Unity's JsonUtility
                // instead writes such a reference as an object holding its instance ID.
                foreach (var f in Serializer.SerializedFields(objectType))
                    if (!typeof(Object).IsAssignableFrom(f.FieldType)) list.Add(f);
                return list;
            }
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = true;
                p.Writable = true;
                return p;
            }
            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var c = base.CreateObjectContract(objectType);
                if (!objectType.IsValueType && !objectType.IsAbstract) c.DefaultCreator = () => Serializer.New(objectType);
                return c;
            }
        }

        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityFieldsResolver(),
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            FloatFormatHandling = FloatFormatHandling.DefaultValue,
        };

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var s = JsonSerializer.Create(settings);
            s.Formatting = prettyPrint ? Formatting.Indented : Formatting.None;
            var sw = new System.IO.StringWriter(System.Globalization.CultureInfo.InvariantCulture);
            s.Serialize(sw, obj);
            return sw.ToString();
        }
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object target = Serializer.New(type);
            Serializer.InitDefaults(target);
            JsonConvert.PopulateObject(json, target, settings);
            return target;
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null) return;
            JsonConvert.PopulateObject(json, objectToOverwrite, settings);
        }
    }
}
