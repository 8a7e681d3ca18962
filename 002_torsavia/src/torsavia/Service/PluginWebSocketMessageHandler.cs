/*
 * Serves WebSocket clients on the /plugin path and routes their data to bridges keyed by bridge
 * id. Data from a client goes first to the bridge that client is mapped to. If no bridge takes it,
 * the data is tried as a registration request, which creates the bridge on first use, attaches the
 * client and records the client-to-bridge mapping. A bridge removes itself through the
 * RemoveBridge callback, which also drops its client mappings, while a closing client removes only
 * its own entries. The same singleton is the IBridgeProvider used for lookups and a hosted service
 * that closes all clients on shutdown.
 */
using Calabash.Common;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using torsavia.Service.Implement.WebSocket.Bridge;
using torsavia.Service.Implement.WebSocket.PluginBridge;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace torsavia.Service
{
    [Inject(LifetimeType.Singleton)]
    class PluginWebSocketMessageHandler : IWebSocketMessageHandler, IHostedService, IBridgeProvider
    {
        private readonly ILogger logger;
        private readonly IServiceProvider serviceProvider;
        /// <summary>
        /// clients holds open connections by client id, bridges holds bridges by bridge id, and
        /// client_bridge_map links a client id to the id of the bridge it joined.
        /// </summary>
        private ConcurrentDictionary<string, IWebSocketClient> clients = new ConcurrentDictionary<string, IWebSocketClient>();
        private readonly ConcurrentDictionary<string, WebSocketBridge> bridges = new ConcurrentDictionary<string, WebSocketBridge>();
        private ConcurrentDictionary<string, string> client_bridge_map = new ConcurrentDictionary<string, string>();
        public PluginWebSocketMessageHandler(IWebSocketMessageHandlerRegister register, ILoggerProvider loggerProvider, IServiceProvider serviceProvider)
        {
            // Registering here ties the /plugin path to this instance as soon as the singleton is
            // constructed.
            register.Register("/plugin", this);
            this.logger = loggerProvider.GetLogger("PluginWebSocketBridge");
            this.serviceProvider = serviceProvider;
        }

        private void OnConnect(IWebSocketClient client)
        {
            clients.TryAdd(client.Id, client);
        }

        private void OnData(IWebSocketClient client, byte[] buffer, MessageType msgType)
        {

            try
            {
                bool message_handled = false;
                //当前客户端已经连接到某个bridge上了
                if (client_bridge_map.TryGetValue(client.Id, out var bridge_id))
                {
                    if (bridges.TryGetValue(bridge_id, out var bridge))
                    {
                        // A false result from PushMessage lets the same data fall through to the
                        // registration check below.
                        message_handled = bridge.PushMessage(client, buffer, msgType);
                    }
                }

                if (!message_handled)
                {
                    // Data that no bridge takes and that is not a valid registration request is
                    // dropped without a reply.
                    if (PluginMessageHelper.TryConvertToRegistRequest(buffer, msgType, out var regist))
                    {
                        //如果没有当前bridgeId，则创建一个
                        var bridge = bridges.GetOrAdd(regist.BridgeId, (key) =>
                        {
                            return new PluginWebSocketBridge(serviceProvider, key, RemoveBridge);
                        });
                        bridge.Attach(client, regist);
                        // TryAdd keeps an existing mapping, so a client already mapped to a bridge
                        // stays mapped to it.
                        client_bridge_map.TryAdd(client.Id, bridge.BridgeId);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from a bridge or from parsing are logged and the data is discarded,
                // so they do not reach the caller of OnData.
                logger.Error($"plugin client:{client.Id} message handling failed: {ex.Message}");
            }
        }

        private void RemoveBridge(WebSocketBridge bridge)
        {
            // Only the caller that actually removes the bridge cleans up the mappings; a second
            // call for the same bridge does nothing.
            if (bridges.TryRemove(bridge.BridgeId, out var remove_bridge))
            {
                //移除Bridge绑定的客户端
                client_bridge_map.ToList().Where(p => p.Value == remove_bridge.BridgeId).Select(p => p.Key).ToList().ForEach(client_id =>
                {
                    client_bridge_map.TryRemove(client_id, out var _);
                });
            }
        }

        void OnClosed(IWebSocketClient client)
        {

            // The bridge is not told here; only this handler's own entries for the client are
            // removed.
            clients.TryRemove(client.Id, out var _);
            client_bridge_map.TryRemove(client.Id, out var _);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Closes clients one at a time and blocks on each Close, so the returned task
            // completes only after every close has finished.
            return Task.Run(() =>
            {
                clients.ToList().ForEach(client =>
                {
                    client.Value.Close().Wait();
                });
            });
        }
        System.Action<IWebSocketClient> IWebSocketMessageHandler.OnClientConnect => OnConnect;

        System.Action<IWebSocketClient, byte[], MessageType> IWebSocketMessageHandler.OnCleintData => OnData;

        System.Action<IWebSocketClient> IWebSocketMessageHandler.OnClientClosed => OnClosed;

        /// <summary>
        /// Returns null for an unknown id; BridgeController turns that into an empty result.
        /// </summary>
        public WebSocketBridge? GetWebSocketBridge(string bridge_id)
        {
            if (bridges.TryGetValue(bridge_id, out var bridge))
            {
                return bridge;
            }
            return null;
        }
    }
}
