/*
 * Describes the incoming plugin_charge_request: a command name plus a data object that the Data
 * setter re-parses into ChargeRequestData, which holds pluginId and functionId.
 */
using Newtonsoft.Json;
using torsavia.Abstract;

namespace torsavia.Service
{
    class ChargeRequestMessage : IWSMessage
    {
        private ChargeRequestData data;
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
                // When Json.NET fills an object-typed property, value is a JSON token whose
                // ToString gives its JSON text, which is then deserialized into the typed data.
                var json_text = value.ToString();
                data = JsonConvert.DeserializeObject<ChargeRequestData>(json_text);
            }
        }
    }

    class ChargeRequestData
    {
        [JsonProperty("pluginId")]
        public string PluginId { get; set; }
        [JsonProperty("functionId")]
        public string FunctionId { get; set; }
    }
}
