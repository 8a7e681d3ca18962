/*
 * A handler supplies three callbacks: on connect, on incoming data together with its MessageType,
 * and on close. It is registered under a business key, and Register reports the outcome as a bool.
 */
using System;

namespace Calabash.Common
{
    public interface IWebSocketMessageHandlerRegister
    {
        bool Register(string business_key, IWebSocketMessageHandler handler);
    }

    public interface IWebSocketMessageHandler
    {
        Action<IWebSocketClient> OnClientConnect { get; }
        Action<IWebSocketClient, byte[], MessageType> OnCleintData { get; }
        Action<IWebSocketClient> OnClientClosed { get; }
    }
}
