/*
 * Exposes the plugin's microservice settings (endpoint, initiator, credentials, timeout and
 * logging flag) as properties that read Settings.Default each time they are accessed.
 */
using LormeDor.Front.Plugin.Zavod.Models.Zavod;
using LormeDor.Front.Plugin.Zavod.Properties;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace LormeDor.Front.Plugin.Zavod.Models
{
    public class MicroserviceSettings
    {
        public string URL => Settings.Default.apiURL;
        public string Initiator => Settings.Default.initiator;
        public string AuthUserName => Settings.Default.userName;
        /// <summary>
        /// JsonIgnore keeps the password out of any JSON that Newtonsoft produces from this object,
        /// while the other settings still serialize.
        /// </summary>
        [JsonIgnore]
        public string AuthPass => Settings.Default.password;
        public int ApiRequestTimeOut => Settings.Default.apiRequestTimout;
        public bool ApiRequestsLogging => Settings.Default.apiRequestsLogging;
    }
}
