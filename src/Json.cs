using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace RepoRPG
{
    /// <summary>Reads and writes the data files and saves with Newtonsoft.Json: public fields only ([NonSerialized]
    /// ones skipped); a field written @class is the key "class"; keys the file leaves out keep the field's
    /// initializer (arrays and lists are replaced, not added to); unknown keys are ignored; malformed or empty
    /// text throws.</summary>
    internal static class Json
    {
        private sealed class FieldsOnly : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
                => base.GetSerializableMembers(objectType).FindAll(m => m is FieldInfo);
        }

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldsOnly(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            DateParseHandling = DateParseHandling.None,   // "o" time stamps stay the strings they were
        };

        public static T Deserialize<T>(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) throw new JsonException("empty JSON text");
            return JsonConvert.DeserializeObject<T>(text, Settings);
        }

        public static string Serialize(object value, bool pretty = false)
            => JsonConvert.SerializeObject(value, pretty ? Formatting.Indented : Formatting.None, Settings);
    }
}
