/*
 * Converts to and from JSON through Newtonsoft, with one optional converter. ToObject casts the
 * result of ToObjectFromType, which rethrows any JsonException as a FormatException with the same
 * message and the original as its inner exception.
 */
using System;
using Newtonsoft.Json;

namespace Shared.Utility.Json
{
    /// <summary>
    /// JSON through Newtonsoft, which honours [DataContract]/[DataMember(Name=…)]; text that is not
    /// valid JSON for the type gives FormatException.
    /// </summary>
    public static class Serializer
    {
        public static string ToJson(object o, JsonConverter converter = null)
        {
            return converter == null ? JsonConvert.SerializeObject(o) : JsonConvert.SerializeObject(o, converter);
        }

        public static T ToObject<T>(string json, JsonConverter converter = null)
        {
            return (T)ToObjectFromType(json, typeof(T), converter);
        }

        public static object ToObjectFromType(string json, Type type, JsonConverter converter = null)
        {
            try
            {
                return converter == null
                    ? JsonConvert.DeserializeObject(json, type)
                    : JsonConvert.DeserializeObject(json, type, converter);
            }
            catch (JsonException e)
            {
                // Only JsonException is converted here; any other exception passes through
                // unchanged.
                throw new FormatException(e.Message, e);
            }
        }
    }
}
