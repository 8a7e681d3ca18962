/*
 * Builds the outgoing plugin_logout_response. Its data holds only the target plugin id, and the
 * login handler sends it with "all" after a logout.
 */
using Newtonsoft.Json;
using torsavia.Abstract;

namespace torsavia.Service
{
    class LogoutResponseMessage : IWSMessage
    {
        private LogoutResponseData data;
        public LogoutResponseMessage(string pluginId)
        {
            data = new LogoutResponseData() { PluginId = pluginId };
        }
        [JsonProperty("command")]
        public string Command { get => "plugin_logout_response"; }

        [JsonProperty("data")]
        public object Data { get => data; }
    }

    class LogoutResponseData
    {
        [JsonProperty("pluginId")]
        public string PluginId { get; set; }
    }
}
