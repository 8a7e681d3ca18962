/*
 * Exposes the connected clients as a read-only dictionary keyed by string, and raises an event
 * when a client connects or closes.
 */
using System;
using System.Collections.Generic;

namespace Calabash.Common
{
    public interface IWebSocketClientProvider
    {
        event EventHandler<IWebSocketClient> OnClientClosed;
        event EventHandler<IWebSocketClient> OnClientConnect;
        IReadOnlyDictionary<string, IWebSocketClient> Clients { get; }
    }
}
