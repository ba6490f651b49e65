using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// Reads and writes an identity provider as a JSON object whose "type" field names the
    /// provider class (for example "CredentialProvider"), so a stored profile gets its provider
    /// back with the right class. An unknown or missing type reads as null.
    /// </summary>
    public class IdentityProviderConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(IdentityProvider).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            var json = JObject.Load(reader);
            var type = (string)json["type"];
            var providerType = typeof(IdentityProvider).Assembly.GetTypes()
                .FirstOrDefault(t => t.Name == type && !t.IsAbstract && typeof(IdentityProvider).IsAssignableFrom(t));
            return providerType == null ? null : json.ToObject(providerType, JsonSerializer.CreateDefault());
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            JObject.FromObject(value, JsonSerializer.CreateDefault()).WriteTo(writer);
        }
    }
}
