/*
 * One connected WebSocket peer: it has an Id, sends text or binary payloads, can be closed, and
 * raises OnClosed.
 */
using System;
using System.Threading.Tasks;

namespace Calabash.Common
{
    public interface IWebSocketClient
    {
        string Id { get; }
        Task Send(byte[] data, MessageType msgType);
        Task Close();
        event EventHandler OnClosed;
    }
}
