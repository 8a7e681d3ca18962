/*
 * Builds the outgoing plugin_login_response, which carries the access token and user profile. The
 * data is serialized under "data" with the keys set by the JsonProperty attributes.
 */
using Newtonsoft.Json;
using torsavia.Abstract;

namespace torsavia.Service
{
    class LoginResponseMessage : IWSMessage
    {
        private LoginResponseData data;
        public LoginResponseMessage(string pluginId, string accessToken, string userId, string nickName, string faceUrl,string phoneNumber)
        {
            data = new LoginResponseData() { PluginId = pluginId, AccessToken = accessToken, UerId = userId,NickName=nickName, FaceUrl = faceUrl, PhoneNumber = phoneNumber };
        }
        [JsonProperty("command")]
        public string Command { get => "plugin_login_response"; }

        [JsonProperty("data")]
        public object Data{get=> data;}
    }

    class LoginResponseData
    {
        [JsonProperty("pluginId")]
        public string PluginId { get; set; }
        [JsonProperty("accessToken")]
        public string AccessToken { get; set; }
        /// <summary>
        /// Plugins see the key "userId"; the property name UerId is only internal and can be
        /// renamed without changing the JSON.
        /// </summary>
        [JsonProperty("userId")]
        public string UerId { get; set; }
        [JsonProperty("nickName")]
        public string NickName { get; set; }
        [JsonProperty("faceUrl")]
        public string FaceUrl { get; set; }
        [JsonProperty("phoneNumber")]
        public string PhoneNumber { get; set; }
    }
}
