/*
 * Deserializes the JSON text of a plugin_charge_request into a ChargeRequestMessage, returning
 * null instead of throwing when the text cannot be parsed.
 */
using Calabash.Common;
using Newtonsoft.Json;

namespace torsavia.Service
{
    [Inject(LifetimeType.Singleton)]
    class ChargeMessageConverter : IWSMessageConverter
    {
        public string CommandName => "plugin_charge_request";

        public Abstract.IWSMessage? ToMessage(string jsonText)
        {
            try
            {
                return JsonConvert.DeserializeObject<ChargeRequestMessage>(jsonText);
            }
            catch
            {
                return null;
            }
        }
    }
}
