/*
 * Generic envelope for microservice replies, echoing initiator and request alongside the response,
 * paging counts, status and description. Request and Response are typed object, so Newtonsoft
 * fills them with JSON tokens that callers must convert themselves.
 */
using LormeDor.Front.Plugin.Zavod.Properties;
using Newtonsoft.Json;

namespace LormeDor.Front.Plugin.Zavod.Models.Zavod
{
    public class ResponseRootEntity
    {
        [JsonProperty("initiator")]
        public string Initiator { get; set; }
        [JsonProperty("target")]
        public string Target { get; set; }
        [JsonProperty("request")]
        public object Request { get; set; }
        [JsonProperty("response")]
        public object Response { get; set; }
        /// <summary>
        /// These integers stay 0 when the reply omits them.
        /// </summary>
        [JsonProperty("count")]
        public int Count { get; set; }
        [JsonProperty("first")]
        public int First { get; set; }
        [JsonProperty("last")]
        public int Last { get; set; }
        [JsonProperty("total")]
        public int Total { get; set; }
        [JsonProperty("status")]
        public string Status { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }
    }
}
