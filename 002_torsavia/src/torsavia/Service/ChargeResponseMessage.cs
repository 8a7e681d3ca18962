/*
 * Builds the outgoing plugin_charge_response message. The command name is fixed, and the data,
 * serialized under "data", carries the plugin and function ids with chargeResult set to true by
 * the constructor, the only place it is set.
 */
using Newtonsoft.Json;
using torsavia.Abstract;

namespace torsavia.Service
{
    class ChargeResponseMessage : IWSMessage
    {
        private ChargeResponseData data;
        public ChargeResponseMessage(string pluginId,string functionId)
        {
            data = new ChargeResponseData() { PluginId = pluginId, FunctionId= functionId,ChargeResult=true };
        }
        [JsonProperty("command")]
        public string Command { get => "plugin_charge_response"; }

        [JsonProperty("data")]
        public object Data{get=> data;}
    }

    class ChargeResponseData
    {
        [JsonProperty("pluginId")]
        public string PluginId { get; set; }
        [JsonProperty("functionId")]
        public string FunctionId { get; set; }
        [JsonProperty("chargeResult")]
        public bool ChargeResult { get; set; }
    }
}
