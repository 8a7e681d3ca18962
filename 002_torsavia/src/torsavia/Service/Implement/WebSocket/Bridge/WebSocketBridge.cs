/*
 * Abstract relay that joins WebSocket clients registered under roles and forwards each message a
 * sender pushes to the endpoints picked by the rule for that sender's role. A subclass supplies
 * registration (Attach, which calls AddEndpoint), the routing rules keyed by sender role, and the
 * register-list broadcast. Endpoints live in one set guarded by lock_obj, and readers take copies
 * through Clients. When a client closes, every endpoint of that client is removed and the
 * remaining peers are told. Once the set is empty, the bridge hands itself to kill_self.
 */
using Calabash.Common;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using torsavia.Abstract;
using torsavia.Service.Implement.WebSocket.PluginBridge;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace torsavia.Service.Implement.WebSocket.Bridge
{
    /*
     * 桥接器：桥接器实现服务间通信节点的代理作用, 其不会关心服务连接的消息发送，
     * 只负责指定服务的消息转发。创建时需要指定通信的双方名称，
     * 通信的双方需要先后通过 桥接器 的 Regist 登记自已到桥接器中，
     * 后续的数据转发都是透明的, 双方都无法获知真是的远程连接对象
     */
    internal abstract class WebSocketBridge
    {
        /// <summary>
        /// Taken from the service provider at construction and used only by the plugin console
        /// commands that PushMessage handles locally.
        /// </summary>
        private readonly ITorsaViaHelper torsavia_helper;

        internal string BridgeId { get; }
        /// <summary>
        /// Maps a sender's role to the predicate that picks receivers. A sender whose role has no
        /// entry has nothing forwarded.
        /// </summary>
        protected abstract IReadOnlyDictionary<string, filter_target> RouteRules { get; }

        /// <summary>
        /// Guarded by lock_obj for adding, removing and routing. Clients hands out a copy taken
        /// under the lock, so GetRegister and SendRegisterList read it while others change it.
        /// </summary>
        private readonly HashSet<WebSocketBridgeEndpoint> _clients = new HashSet<WebSocketBridgeEndpoint>();
        protected IEnumerable<WebSocketBridgeEndpoint> Clients { get { lock (lock_obj) { return _clients.ToList(); } } }

        /// <summary>
        /// Clients takes this lock too. That works inside other locked sections because a monitor
        /// lock is reentrant on the same thread.
        /// </summary>
        private readonly object lock_obj = new object();

        /// <summary>
        /// Called with this bridge once the last endpoint is gone. It may be null, in which case
        /// nothing is called.
        /// </summary>
        private readonly Action<WebSocketBridge> kill_self;

        protected WebSocketBridge (IServiceProvider serviceProvider, string bridgeId, Action<WebSocketBridge> kill_self)
        {
            this.torsavia_helper = serviceProvider.GetService<ITorsaViaHelper>();

            this.BridgeId = bridgeId;
            this.kill_self = kill_self;
        }

        /// <summary>
        /// The role match ignores case, and a null or empty role returns every endpoint. The result
        /// is a new list, detached from the live set.
        /// </summary>
        internal IEnumerable<WebSocketBridgeEndpoint> GetRegister (string role)
        {
            var _clients = Clients.ToList().AsQueryable();

            if (!string.IsNullOrEmpty(role))
                _clients = _clients.Where(p => p.RoleName.Equals(role, StringComparison.OrdinalIgnoreCase));

            return _clients.ToList();
        }

        /// <summary>
        /// Returns false when client is null, when no endpoint is registered, or when the client
        /// has no endpoint here. Otherwise it returns true, even if nothing was forwarded.
        /// Receivers are chosen inside the lock but sent to after it, and those sends are not
        /// awaited, so true does not mean delivered.
        /// </summary>
        internal bool PushMessage(IWebSocketClient client, byte[] buffer, MessageType msgType)
        {
            if (client == null) return false;
            var filter_targets = new List<WebSocketBridgeEndpoint>();

            lock (lock_obj)
            {
                if (!Clients.Any()) return false;

                // Endpoints are matched on client id. If one client holds several endpoints, the
                // first one found decides the role used for routing.
                var target = Clients.Where(p => p.Client.Id == client.Id).FirstOrDefault();
                if (target == null) return false;

                // 本地处理消息推送
                if (target.RoleName == PluginWebSocketBridge.plugin_console_role_name
                    && PluginMessageHelper.TryConvertToPackage(buffer, msgType, out string cmd, out JObject package))
                {
                    switch (cmd)
                    {
                        case "add_source":
                            // 新增视频源
                            if (!package.TryGetValue("data", StringComparison.OrdinalIgnoreCase, out JToken channel_uniqueIds))
                                return true;

                            if (channel_uniqueIds.Type != JTokenType.Array)
                                return true;
                            
                            // Non-string items are skipped, so data ["a", 3, "b"] adds sources a
                            // and b only.
                            var channel_uniqueId_list = channel_uniqueIds.Value<JArray>().Where(p => p.Type == JTokenType.String).Select(p => p.Value<string>()).ToList();

                            foreach (string item in channel_uniqueId_list)
                                torsavia_helper.AddSourceToCurrentScene(item);

                            // add_source is consumed here and is never routed to other endpoints.
                            return true;
                        case "get_obs_vide_info":
                            // 获取 OBS 画布信息
                            bool success = torsavia_helper.GetOBSVideoInfo(out uint base_width, out uint base_height, out uint output_width, out uint output_height, out uint fps_num, out uint fps_den);
                            var res = new Dictionary<string, object>() {
                                { "cmd", "get_obs_video_info_resp" },
                                { "data", new Dictionary<string, object>() {
                                        { "success", success },
                                        { "result", new Dictionary<string, object> () {
                                                { "base_width", base_width },
                                                { "base_height", base_height },
                                                { "output_width", output_width },
                                                { "output_height", output_height },
                                                { "fps_num", fps_num },
                                                { "fps_den", fps_den }
                                            }
                                        }
                                    } 
                                }
                            };

                            client.Send(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(res)), MessageType.Text);

                            break;
                        default:
                            break;
                    }
                    
                }

                // The rule is tried on every registered endpoint, the sender included, so the rule
                // itself must leave the sender out.
                if (RouteRules != null && RouteRules.TryGetValue(target.RoleName, out filter_target route_rule))
                {
                    Func<WebSocketBridgeEndpoint, bool> target_filter = endpoint => route_rule.Invoke(endpoint, buffer, msgType);
                    filter_targets = Clients.Where(target_filter).ToList();
                }
            }

            // Each send runs in its own async lambda. A failing receiver is skipped without
            // affecting the others or the return value.
            filter_targets.ForEach(async target => {
                try
                {
                    await target.Client.Send(buffer, msgType);
                }
                catch (Exception)
                {
                }
            });

            return true;
        }

        /// <summary>
        /// Subscribing before adding means the endpoint is removed again if its client closes after
        /// this point.
        /// </summary>
        protected void AddEndpoint (WebSocketBridgeEndpoint endpoint)
        {
            endpoint.Client.OnClosed += OnClientClosed;

            lock (lock_obj)
            {
                _clients.Add(endpoint);

                // The greeting and the list broadcast run on the thread pool rather than under the
                // lock. The who package, holding the endpoint's own fields, is sent and waited on
                // first, so the new client gets it before the register list.
                Task.Run(() => {
                    var package = new Dictionary<string, object>() {{ "cmd", "who"}, {"data", endpoint.ToDictionary() }};
                    byte[] buffer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject (package));

                    endpoint.Client.Send(buffer, endpoint.RegistInfo.MsgType).Wait();

                    SendRegisterList(endpoint, EndpointListChanged.Add);
                });
            }
        }

        /// <summary>
        /// Called after each add and each remove with the endpoint that changed. The subclass
        /// decides what list is sent and to whom.
        /// </summary>
        protected abstract void SendRegisterList(WebSocketBridgeEndpoint endpoint, EndpointListChanged changed);
        protected enum EndpointListChanged { Add, Remove }

        /// <summary>
        /// Every endpoint sharing the closed client's id is removed in one step, so a client
        /// registered several times leaves completely.
        /// </summary>
        private void OnClientClosed(object sender, EventArgs e)
        {
            var client = sender as IWebSocketClient;
            client.OnClosed -= OnClientClosed;

            List<WebSocketBridgeEndpoint> removed_clients = new List<WebSocketBridgeEndpoint>();
            bool need_kill = false;
            lock (lock_obj)
            {
                removed_clients.AddRange(_clients.Where(p => p.Client.Id == client.Id));
                _clients.RemoveWhere(p => p.Client.Id == client.Id);

                // need_kill is decided inside the lock, from the set as it stands right after
                // removal.
                need_kill = _clients.Any() == false;
            }

            // There is one Remove broadcast per distinct role among the removed endpoints. A
            // client that leaves two plugin_source endpoints triggers one call, not two.
            removed_clients.GroupBy(p => p.RoleName).Select(p => p.First()).ToList().ForEach(endpoint => {
                Task.Run(() => SendRegisterList(endpoint, EndpointListChanged.Remove));
            });

            if (need_kill && kill_self != null)
                Task.Run(() => kill_self(this));
        }

        /// <summary>
        /// Turns a parsed registration request into an endpoint of this bridge. It returns false
        /// when the request does not belong here.
        /// </summary>
        internal abstract bool Attach(IWebSocketClient client, IBridgeRegistRequest request);

        /// <summary>
        /// Route predicate: given a candidate endpoint and the raw message, it returns whether that
        /// endpoint should receive the message.
        /// </summary>
        internal delegate bool filter_target(WebSocketBridgeEndpoint target, byte[] buffer, MessageType msgType);
    }

    /// <summary>
    /// Pairs a client with the role it registered under and its original request.
    /// RegistInfo.MsgType is the frame type used for the who greeting and for register-list
    /// broadcasts this endpoint triggers.
    /// </summary>
    internal abstract class WebSocketBridgeEndpoint
    {
        internal string RoleName { get; }
        internal IWebSocketClient Client { get; }
        internal IBridgeRegistRequest RegistInfo { get; }

        protected WebSocketBridgeEndpoint (IWebSocketClient client, string roleName, IBridgeRegistRequest regist_request)
        {
            this.RoleName = roleName;
            this.Client = client;
            RegistInfo = regist_request;
        }

        /// <summary>
        /// Flat string view of the endpoint, sent as the data of the who package and inside
        /// register_list.
        /// </summary>
        internal abstract Dictionary<string, string> ToDictionary();
    }
}
