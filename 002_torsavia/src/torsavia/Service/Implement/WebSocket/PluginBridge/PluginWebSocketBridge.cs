/*
 * Plugin version of the bridge, with two roles: plugin_console and plugin_source. Attach accepts
 * only requests carrying this bridge's id and wraps each in the endpoint type for its role, which
 * AddEndpoint then registers. Routing is asymmetric. A console's messages go to source endpoints,
 * narrowed by target lists in the message, while a source's messages go to every console endpoint.
 * Each change to the endpoint set is announced by broadcasting the full list, grouped by role, to
 * all registered clients.
 */
using Calabash.Common;
using Newtonsoft.Json;
using torsavia.Abstract;
using torsavia.Service.Implement.WebSocket.Bridge;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace torsavia.Service.Implement.WebSocket.PluginBridge
{
    internal class PluginWebSocketBridge : WebSocketBridge
    {
        

        internal PluginWebSocketBridge (IServiceProvider serviceProvider, string bridgeId, Action<WebSocketBridge> kill_self): base (serviceProvider, bridgeId,  kill_self)
        {
            // Keys are sender roles. The console entry selects sources and the source entry
            // selects consoles, so neither rule returns an endpoint of the sender's own type.
            RouteRules = new Dictionary<string, filter_target>() {
                { plugin_console_role_name, GetSourceEndpointList }, 
                { plugin_source_role_name, GetConsoleEndpointList },
            };
        }

        internal const string plugin_console_role_name = "plugin_console";
        private bool GetConsoleEndpointList (WebSocketBridgeEndpoint target, byte[] buffer, MessageType msgType)
        {
            return target is PluginConsoleEndpoint;
        }

        internal const string plugin_source_role_name = "plugin_source";
        /// <summary>
        /// With neither target list present, every source receives the message. With both present,
        /// a source must match a listed source id and a listed client id. For example,
        /// target_source_ids ["a"] with no client list reaches every source registered as a. The
        /// buffer is parsed again for each source endpoint checked.
        /// </summary>
        private bool GetSourceEndpointList (WebSocketBridgeEndpoint target, byte[] buffer, MessageType msgType)
        {
            if (target is PluginSourceEndpoint source)
            {
                bool result = true;
                PluginMessageHelper.TryGetTargetFilters(buffer, msgType, out HashSet<string> source_ids, out HashSet<string> client_ids);
                if (source_ids.Any())
                    result = source_ids.Contains(source.SourceId);
                
                if (result && client_ids.Any()) result = client_ids.Contains(source.Client.Id);

                return result;
            }

            return false;
        }


        protected override IReadOnlyDictionary<string, filter_target> RouteRules { get; }

        internal override bool Attach(IWebSocketClient client, IBridgeRegistRequest request)
        {
            // A request carrying another bridge id is refused before any endpoint is created.
            if (BridgeId != request.BridgeId) return false;

            if (request is PluginConsoleRegistMessage console)
            {
                var endpoint = new PluginConsoleEndpoint(client, console.Role, request);
                AddEndpoint(endpoint);
                return true;
            }

            if (request is PluginSourceRegistMessage source) {
                var endpoint = new PluginSourceEndpoint(client, source.Role, source.SourceId, request);
                AddEndpoint(endpoint);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The list and the recipients come from two separate reads of Clients, each its own
        /// snapshot. Every recipient gets the frame type of the endpoint that changed, not its own.
        /// </summary>
        protected override void SendRegisterList(WebSocketBridgeEndpoint endpoint, EndpointListChanged changed)
        {
            string role = endpoint.RoleName;
            MessageType msg_type = endpoint.RegistInfo.MsgType;

            var clients = Clients.GroupBy(p => p.RoleName).ToDictionary(p => p.Key, p => 
                p.Select(t => t.ToDictionary()));

            var package = new Dictionary<string, object>() {
                { "cmd", "register_list" },
                { "data", clients }
            };

            byte[] buffer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(package));

            Clients.ToList().ForEach(async target => {
                try {
                    await target.Client.Send(buffer, msg_type);
                }
                catch (Exception)
                {}
            });
        }
    }
}
