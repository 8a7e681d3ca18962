/*
 * Kind of WebSocket payload, used both for sending and for received data: text or binary.
 */
namespace Calabash.Common
{
    public enum MessageType
    {
        Text,
        Binary
    }
}
