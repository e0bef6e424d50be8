// Stand-in of the engine's serializer: reads JSON into fields as the engine would (public or [SerializeField], no properties).
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    internal static class Serialization
    {
        internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldResolver(),
            Converters = { new ObjectReferenceConverter() },
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        };

        /// <summary>Serialized fields: public or [SerializeField], not readonly, not [NonSerialized].</summary>
        sealed class FieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var list = new List<MemberInfo>();
                var chain = new List<Type>();
                for (var t = objectType; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType) chain.Insert(0, t);
                foreach (var t in chain)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Backing fields of auto-properties are skipped even when marked [field:
                        // SerializeField]; Unity serializes those.
                        if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || f.Name.Contains('<')) continue;
                        if (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) list.Add(f);
                    }
                return list;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = true;
                p.Writable = true;
                return p;
            }
        }

        /// <summary>A field typed as an engine object holds a name (registered object or asset path) or the asset itself inline.</summary>
        sealed class ObjectReferenceConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => typeof(Object).IsAssignableFrom(objectType);

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                var token = JToken.Load(reader);
                switch (token.Type)
                {
                    case JTokenType.String:
                        return Resources.Resolve((string)token, objectType);
                    case JTokenType.Object when typeof(ScriptableObject).IsAssignableFrom(objectType) && !objectType.IsAbstract:
                        var so = (ScriptableObject)Activator.CreateInstance(objectType, true);
                        using (var sub = token.CreateReader()) serializer.Populate(sub, so);
                        if (token["name"] == null && token["Name"] == null) so.name = objectType.Name;
                        ScriptableObject.Wake(so);
                        return so;
                    default:
                        return null;
                }
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var o = value as Object;
                if (o) writer.WriteValue(o.name);
                else writer.WriteNull();
            }
        }
    }

    public static class JsonUtility
    {
        /// <summary>
        /// FromJson here also creates ScriptableObjects and resolves engine-object fields by name;
        /// Unity's JsonUtility refuses to create engine objects this way and writes references as
        /// instance IDs.
        /// </summary>
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, Serialization.Settings);
    }
}
