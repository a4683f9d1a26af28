/*
 * Wraps Json.NET: Reformat pretty-prints JSON text, and Serialize and Deserialize share one
 * settings set that drops null values and writes camel-case property names.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Enterprise.Spotlight.Web.Source.Utils.Serialization
{
    public class JsonSerialization
    {
        public static string Reformat(string value)
        {
            try
            {
                var converted = JsonConvert.DeserializeObject(value);
                return JsonConvert.SerializeObject(converted, Formatting.Indented);
            }
            catch (Exception)
            {
                // Text that is not valid JSON comes back unchanged.
                return value;
            }
        }

        public static JsonSerializerSettings DefaultSerializerSettings()
        {
            // CultureInfo with an empty name is the invariant culture; only its currency decimal
            // digits change, to four.
            return new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Culture = new CultureInfo(string.Empty) {
                    NumberFormat = new NumberFormatInfo { CurrencyDecimalDigits = 4 }
                },
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };
        }

        public static string Serialize(object payload)
        {
            // A null payload serializes to an empty string, not "null".
            return payload == null
                ? string.Empty
                : JsonConvert.SerializeObject(payload, DefaultSerializerSettings());
        }

        public static T Deserialize<T>(string json) where T : class
        {
            // If the result is not a T, the as cast returns null rather than throwing.
            return Deserialize(typeof(T), json) as T;
        }

        public static object Deserialize(Type type, string json)
        {
            // For string the JSON text comes back as is, without parsing.
            if (type == typeof (string))
            {
                return json;
            }

            return !string.IsNullOrEmpty(json)
                ? JsonConvert.DeserializeObject(json, type, DefaultSerializerSettings())
                : null;
        }
    }
}
