/*
 * Bridge registration request: bridge id, role string and message type.
 */
using Calabash.Common;

namespace torsavia.Service.Implement.WebSocket.Bridge
{
    interface IBridgeRegistRequest
    {
        string BridgeId { get; }
        string Role { get; }  
        MessageType MsgType { get; }
    }
}
