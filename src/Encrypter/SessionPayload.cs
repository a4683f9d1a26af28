/*
 * Holds the three Base64 text fields, iv, value and mac, read from the JSON inside the session
 * cookie.
 */
using Newtonsoft.Json;

namespace Enterprise.Spotlight.Web.Source.Encrypter
{
    public class SessionPayload
    {
        [JsonProperty("iv")]
        public string Iv { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("mac")]
        public string Mac { get; set; }
    }
}
