/*
 * Deserializes the JSON text of a plugin_login_request into a LoginRequestMessage, returning null
 * instead of throwing when the text cannot be parsed.
 */
using Calabash.Common;
using Newtonsoft.Json;

namespace torsavia.Service
{
    [Inject(LifetimeType.Singleton)]
    class LoginMessageConverter : IWSMessageConverter
    {
        public string CommandName => "plugin_login_request";

        public Abstract.IWSMessage? ToMessage(string jsonText)
        {
            try
            {
                return JsonConvert.DeserializeObject<LoginRequestMessage>(jsonText);
            }
            catch
            {
                return null;
            }
        }
    }
}
