/*
 * Bridge endpoint for a plugin source connection. It is built like the console endpoint but also
 * holds a source ID, given separately from the registration request, and adds it as "source_id"
 * when describing itself.
 */
using Calabash.Common;
using torsavia.Service.Implement.WebSocket.Bridge;
using System.Collections.Generic;

namespace torsavia.Service.Implement.WebSocket.PluginBridge
{
    class PluginSourceEndpoint : WebSocketBridgeEndpoint
    {
        public PluginSourceEndpoint(IWebSocketClient client, string roleName, string sourceId, IBridgeRegistRequest regist_request) : base(client, roleName, regist_request)
        {       
            SourceId = sourceId;
        }
        internal string SourceId { get; }
        internal override Dictionary<string, string> ToDictionary()
        {
            return new Dictionary<string, string>
            {
                { "plugin_id", RegistInfo.BridgeId },
                { "role", RoleName },
                { "client_id", Client.Id },
                { "source_id", SourceId }
            };
        }
    }
}
