/*
 * Turns an entity into compact JSON without null values or a fixed set of property names, then
 * encrypts it with a password into Base64 text. The reverse path decrypts Base64 text and parses
 * the JSON into the requested type. Both directions write the plain JSON to the trace log. The
 * name filter is the nested contract resolver, which marks each matching property as not to be
 * written.
 */
using System.Reflection;
using TalriTia;
using TalriTia.Crypto;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace PocketTime.RestApi;

public static class SerializerHelper
{
    public static async Task<string?> SerializeAndEncryptEntity<T>(T entity, string encryptionPassword)
    {
        // Names are compared with the JSON property name that the resolver produces, so a property
        // renamed for JSON is matched by its JSON name.
        var settings = new JsonSerializerSettings()
        {
            ContractResolver = new IgnorePropertiesResolver(new[]
            {
                "Deleted",
                "Guid",
                "DbKey",
                "IdColumnName",
                "TableName",
                "MutUser",
                "ErfUser",
                "ErfDat",
                "MutDat",
                "SmartSyncStatus",
                "Date",
                "TimeStart",
                "TimeEnd",
                "Duration"
            }),
            NullValueHandling = NullValueHandling.Ignore,
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            DateTimeZoneHandling = DateTimeZoneHandling.Unspecified,
            DateParseHandling = DateParseHandling.DateTimeOffset,
        };
        
        string jsonString = JsonConvert.SerializeObject(entity, Formatting.None, settings);

        Log.logger.Trace("Post new Entity: " + jsonString);
        return await AesHelper.EncryptToBase64Async(encryptionPassword, jsonString);
    }

    public static T? DeserializeAndDecryptEntity<T>(string input, string password)
    {
        string jsonString = AesHelper.DecryptFromBase64(password, input);

        // An empty decryption result returns default(T), which is null for reference types, and no
        // parse is attempted.
        if (string.IsNullOrEmpty(jsonString))
        {
            return default(T);
        }

        Log.logger.Trace("received new Entity:" + jsonString);

        // Parsing uses default settings, so excluded names that appear in incoming JSON are still
        // read.
        return JsonConvert.DeserializeObject<T>(jsonString);
    }
    
    private sealed class IgnorePropertiesResolver : DefaultContractResolver {
        private readonly HashSet<string> _propsToIgnore;

        public IgnorePropertiesResolver(IEnumerable<string> propNamesToIgnore) {
            _propsToIgnore = new HashSet<string>(propNamesToIgnore);
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization) {
            var prop = base.CreateProperty(member, memberSerialization);
            // A null name is replaced by a fixed literal, so HashSet.Contains never receives null.
            if (_propsToIgnore.Contains(prop.PropertyName ?? "dummyName")) {
                // The property stays in the contract and is only skipped on write, so
                // deserialization through this resolver would still fill it.
                prop.ShouldSerialize = _ => false;
            }
            return prop;
        }
    }
}
