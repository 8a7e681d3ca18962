/*
 * Returns the WebSocketBridge for a given bridge id string.
 */
using torsavia.Service.Implement.WebSocket.Bridge;

namespace torsavia.Service
{
    interface IBridgeProvider
    {
        WebSocketBridge GetWebSocketBridge(string bridge_id);
    }
}
