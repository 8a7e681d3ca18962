/*
 * Describes the incoming plugin_login_request. Like the charge request, its Data setter turns the
 * raw JSON value into LoginRequestData, which holds only a plugin id.
 */
using Newtonsoft.Json;
using torsavia.Abstract;

namespace torsavia.Service
{
    class LoginRequestMessage : IWSMessage
    {
        private LoginRequestData data;
        [JsonProperty("command")]
        public string Command { get; set; }

        [JsonProperty("data")]
        public object Data
        {
            get
            {
                return data;
            }
            set
            {
                var json_text = value.ToString();
                data = JsonConvert.DeserializeObject<LoginRequestData>(json_text);
            }
        }
    }

    class LoginRequestData
    {
        [JsonProperty("pluginId")]
        public string PluginId { get; set; }
    }
}
