/*
 * Handles WebSocket connections on the "/shop" path. Clients are tracked by ID in a concurrent
 * dictionary, and connect and close events are raised only for clients actually added or removed.
 * Incoming text frames are parsed as JSON. The "command" field selects a converter, which builds
 * the message, and a handler with the same command name, which processes it. Outgoing traffic
 * arrives as `WebSocketResponse` objects on the message bus; any response whose data is an
 * `IWSMessage` is serialized once and sent to every connected client. Stopping the hosted service
 * closes all clients.
 */
using Calabash.Common;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using torsavia.Abstract;
using torsavia.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace torsavia.Service
{
    [Inject(LifetimeType.Singleton)]
    internal class ShopWebSocketHandler : IWebSocketMessageHandler, IWebSocketService, IWebSocketClientProvider, IHostedService
    {
        private readonly IReadOnlyDictionary<string, IWSMessageConverter> messageConverters;
        private readonly IReadOnlyDictionary<string, IWSMessageHander> messageHandlers;
        private ConcurrentDictionary<string, IWebSocketClient> clients = new ConcurrentDictionary<string, IWebSocketClient>();
        private readonly ILogger logger;
        private readonly IMessageBus messageBus;

        public ShopWebSocketHandler(IWebSocketMessageHandlerRegister register, IEnumerable<IWSMessageConverter> converters,
            IEnumerable<IWSMessageHander> handers, ILoggerProvider loggerProvider, IMessageBus messageBus)
        {
            register.Register("/shop", this);
            // `ToDictionary` throws if two converters, or two handlers, share a `CommandName`, so
            // construction fails.
            messageConverters = converters.ToDictionary(p => p.CommandName, p => p);
            messageHandlers = handers.ToDictionary(p => p.CommandName, p => p);
            logger = loggerProvider.GetLogger("ShopWebSocketHandler");
            this.messageBus = messageBus;
            //SendMessageToClients
            this.messageBus.Subscre<WebSocketResponse>(OnWebSocketResponse, 9999);
        }

        /// <summary>
        /// Responses whose data is not an `IWSMessage` are dropped.
        /// </summary>
        private void OnWebSocketResponse(WebSocketResponse response)
        {
            if (response.Data is IWSMessage message)
                PublishMessage(message);
        }

        private event EventHandler<IWebSocketClient> clientClosed;
        private event EventHandler<IWebSocketClient> clientConnect;
        private void OnConnect(IWebSocketClient client)
        {
            // A second client with an existing ID is not added and raises no connect event.
            if (clients.TryAdd(client.Id, client))
            {
                logger?.Debug($"websocket client:{client.Id} connected");
                clientConnect?.Invoke(this, client);
            }
        }
        private void OnData(IWebSocketClient client, byte[] data, MessageType msgType)
        {
            // Binary frames are ignored.
            if (msgType != MessageType.Text)
                return;
            IWSMessage message = null;
            var json_str = Encoding.UTF8.GetString(data);
            logger?.Debug($"receive websocket client:{client.Id} message:{json_str}");
            // Text that is not a JSON object throws here, and nothing in this method catches it.
            var msgKV = JsonConvert.DeserializeObject<JObject>(json_str);
            if (msgKV.TryGetValue("command", out JToken command_token))
            {
                var command = command_token.Value<string>();
                // Lookups are case-sensitive. With no converter, or a converter that returns null,
                // the handler is skipped, so a handler never runs without a matching converter.
                if (messageConverters.TryGetValue(command, out IWSMessageConverter converter))
                    message = converter.ToMessage(json_str);
                if (message != null && messageHandlers.TryGetValue(command, out IWSMessageHander handler))
                    handler.Handler(client, message);
            }
        }
        private void OnClosed(IWebSocketClient client)
        {
            // Only a tracked client raises the closed event, so a repeated close raises nothing.
            if (clients.TryRemove(client.Id, out IWebSocketClient c))
            {
                logger?.Debug($"websocket client:{client.Id} closed");
                clientClosed?.Invoke(this, client);
            }
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Closes clients one at a time over a snapshot, waiting for each close to finish.
            return Task.Run(() => { clients.ToList().ForEach(client => client.Value.Close().Wait()); });
        }

        /// <summary>
        /// The WebSocket host calls these delegates, which point at the private handlers above.
        /// </summary>
        public Action<IWebSocketClient> OnClientConnect => OnConnect;
        public Action<IWebSocketClient, byte[], MessageType> OnCleintData => OnData;
        public Action<IWebSocketClient> OnClientClosed => OnClosed;
        public IReadOnlyDictionary<string, IWebSocketClient> Clients => clients;
        public void PublishMessage(IWSMessage message)
        {
            // Serialized once, and the same bytes go to a snapshot of the clients; clients that
            // connect during the loop do not receive this message.
            var json_msg = JsonConvert.SerializeObject(message);
            var array = Encoding.UTF8.GetBytes(json_msg);
            clients.Values.ToList().ForEach(client =>
            {
                client.Send(array, MessageType.Text);
                logger?.Debug($"send websocket client:{client.Id} message:{json_msg}");
            });
        }
        /// <summary>
        /// Forwards to the private event, so outside code can subscribe only through
        /// `IWebSocketClientProvider`.
        /// </summary>
        event EventHandler<IWebSocketClient> IWebSocketClientProvider.OnClientClosed
        {
            add => clientClosed += value;
            remove => clientClosed -= value;
        }
        event EventHandler<IWebSocketClient> IWebSocketClientProvider.OnClientConnect
        {
            add => clientConnect += value;
            remove => clientConnect -= value;
        }
    }
}
