/*
 * Bridge endpoint for a plugin console connection. `ToDictionary` describes it by plugin ID, taken
 * from the registration's bridge ID, by role name and by WebSocket client ID.
 */
using Calabash.Common;
using torsavia.Service.Implement.WebSocket.Bridge;
using System.Collections.Generic;

namespace torsavia.Service.Implement.WebSocket.PluginBridge
{
    class PluginConsoleEndpoint : WebSocketBridgeEndpoint
    {
        public PluginConsoleEndpoint(IWebSocketClient client, string roleName, IBridgeRegistRequest regist_request) : base(client, roleName, regist_request)
        {
        }
        /// <summary>
        /// Returns a new map on each call.
        /// </summary>
        internal override Dictionary<string, string> ToDictionary()
        {
            return new Dictionary<string, string>
            {
                { "plugin_id", RegistInfo.BridgeId },
                { "role", RoleName },
                { "client_id", Client.Id }
            };
        }
    }
}
