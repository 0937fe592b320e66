/*
 * Holds the token endpoint's JSON reply; the dotted ".issued" and ".expires" fields map to issued
 * and expires, and expires drives refresh timing.
 */
using Newtonsoft.Json;
using System;

namespace AuthorizationManager
{
    public class Token
    {
        public string access_token { get; set; }
        public string token_type { get; set; }
        public string userName { get; set; }
        public long expires_in { get; set; }
        [JsonProperty(".issued")]
        public DateTime issued { get; set; }
        [JsonProperty(".expires")]
        public DateTime expires { get; set; }
    }
}
