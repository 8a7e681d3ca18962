/*
 * Registration requests for plugin bridge endpoints. The abstract base stores a plugin ID, a role
 * and a message type, and exposes them through an explicit `IBridgeRegistRequest` implementation,
 * with the plugin ID serving as `BridgeId`. The console request adds nothing to the base; the
 * source request also carries a source ID.
 */
using Calabash.Common;
using torsavia.Service.Implement.WebSocket.Bridge;

namespace torsavia.Service.Implement.WebSocket.PluginBridge
{
    abstract class PluginRegistMessage : IBridgeRegistRequest
    {
        protected PluginRegistMessage(string pluginId, string role, MessageType msgType)
        {
            PluginId = pluginId;
            Role = role;
            MsgType = msgType;
        }

        internal MessageType MsgType { get; }
        internal string PluginId { get; }
        internal string Role { get; }
        /// <summary>
        /// Explicit implementation, so bridge code reaches these values only through the interface,
        /// while this assembly uses the internal properties.
        /// </summary>
        string IBridgeRegistRequest.BridgeId => PluginId;
        string IBridgeRegistRequest.Role => Role;
        MessageType IBridgeRegistRequest.MsgType => MsgType;
    }
    class PluginConsoleRegistMessage : PluginRegistMessage
    {
        internal PluginConsoleRegistMessage(string plugin_id, string role, MessageType msgType) : base(plugin_id, role, msgType)
        {
        }
    }
    class PluginSourceRegistMessage : PluginRegistMessage
    {
        internal PluginSourceRegistMessage(string plugin_id, string role, string source_id, MessageType msgType) : base(plugin_id, role, msgType)
        {
            SourceId = source_id;
        }
        internal string SourceId { get; }
    }
}
