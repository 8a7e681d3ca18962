/*
 * Tracks which CDN line is in use and tells subscribers on the message bus after it changes. It
 * also holds a network check that sets `useProxy` in three steps. First it asks a public IP-info
 * service for this machine's country. If the country is "CN", no proxy is needed. Otherwise it
 * tries a TCP connection to port 80 of `SERVER_IP` within `LIMIT_ACCESS_TIME` milliseconds, and a
 * failed connection means a proxy is needed. `LoopCheck` repeats this check on a background task
 * every 10 minutes and sets `init_ready` after the first pass.
 */
using torsavia.Abstract;
using System;
using System.Threading;
using System.Threading.Tasks;
using Calabash.Common;
using torsavia.Common;
using Newtonsoft.Json.Linq;
using System.Net.WebSockets;
using torsavia.Service.Implement.WebSocket.PluginBridge;
using System.Net.Http;
using System.Net.Sockets;
using System.Net;

namespace torsavia.Service.Implement
{
    /// <summary>
    /// Registered as a singleton, so every caller shares the same `currentLine` and `useProxy`.
    /// </summary>
    [Inject(lifetimeType: LifetimeType.Singleton)]
    public class CDNService : ICDNService, IHttpClientHandlerProxyProvider
    {
        private readonly ILogger logger;
        private readonly IAppHelper appHelper;
        private readonly IMessageBus messageBus;

        public CDNService(ILoggerProvider loggerProvider, IAppHelper appHelper, IMessageBus messageBus)
        {
            logger = loggerProvider.GetLogger(GetType().Name);
            this.appHelper = appHelper;
            this.messageBus = messageBus;
        }

        /// <summary>
        /// Holds the default `CDNType` value until `ChangeLine` is called outside debug mode.
        /// </summary>
        private CDNType currentLine;
        
        //宝塔CC防护限制
        private readonly int LIMIT_ACCESS_TIME = 3000;
        /// <summary>
        /// Milliseconds that `ConnectServer` waits for the TCP connection; a slower connection
        /// counts as a failure.
        /// </summary>
        private readonly string SERVER_IP = "203.0.113.10";

        //服务器限制ip访问 当返回true 使用代理 false不使用代理
        private bool useProxy = false;
        private WebProxy proxy = new WebProxy("203.0.113.20", 29797);
        //用于初始化使用
        private System.Threading.ManualResetEvent init_ready = new System.Threading.ManualResetEvent(false);
        //每隔10分钟循环验证当前IP是否允许访问
        private void LoopCheck()
        {
            // The loop has no exit, and `Thread.Sleep` blocks one thread-pool thread for the 10
            // minutes between checks.
            Task.Run(async () =>
            {
                bool first = true;
                while (true)
                {
                    CheckNetwork();
                    // `init_ready` is set only after the first `CheckNetwork`, so anything waiting
                    // on it sees a decided `useProxy`; nothing here resets it, so later waits
                    // return at once.
                    if (first)
                    {
                        first = false;
                        logger.Debug(string.Format("First check end, use proxy:{0}", useProxy));
                        init_ready.Set();
                    }
                    Thread.Sleep(TimeSpan.FromMinutes(10));
                }
            });
        }

        //检测IP是否需要代理 并修改变量
        private void CheckNetwork()
        {
            // Reset first so that a "CN" result leaves `useProxy` false. For example, country "US"
            // with a connection that fails within 3000 ms gives `useProxy = !false = true`.
            useProxy = false;
            //判断是否国内IP
            var ret = IsIPInland();
            if (!ret)
            {
                //尝试连接海外服务器 如果成功则不适用代理
                useProxy = !ConnectServer();
            }
            logger.Debug(string.Format("CheckNetwork use proxy:{0}", useProxy));
        }

        //检测ip属性归属国家
        private bool IsIPInland()
        {
            try
            {
                // Stays empty when the request fails or the JSON has no country, which makes the
                // method return false.
                string national = "";
               
                //获取公网IP
                string getIpApi = "https://ipinfo.io/json";
                var http_client = new System.Net.Http.HttpClient();
                // `.Result` blocks the calling thread until the response arrives.
                var response = http_client.GetAsync(getIpApi).Result;
                if (response.IsSuccessStatusCode)
                {
                    var result = response.Content.ReadAsStringAsync().Result;
                    logger.Debug("Request ip info:" + result);
                    var obj = JObject.Parse(result);
                    // The lookup ignores case, so a "Country" key also matches.
                    if (obj?.GetValue("country", StringComparison.OrdinalIgnoreCase) is JToken token)
                        national = token.Value<string>();
                }
                else
                {
                    logger.Debug($"Request ip info error status code:{(int)response.StatusCode}-{response.StatusCode}");
                }

                // The `==` comparison is ordinal and case-sensitive, so only exactly "CN" counts
                // as inland.
                return !string.IsNullOrEmpty(national) && national == "CN";
            }
            catch (Exception ex)
            {
                // Network or JSON-parse failures count as not inland, which sends `CheckNetwork`
                // on to the TCP probe.
                logger.Error($"Request ip info exception:{ex.Message}");
                return false;
            }
        }

        private bool ConnectServer()
        {
            try
            {
                //如果服务器有防护，需要添加白名单
                using (var tcpClient = new TcpClient())
                {
                    // `Wait(timeout)` returns false if the connection is still pending after the
                    // limit. A refused connection faults the task, and `Wait` throws
                    // `AggregateException`, which the catch below turns into false.
                    var result = tcpClient.ConnectAsync(SERVER_IP, 80).Wait(LIMIT_ACCESS_TIME);
                    logger.Debug($"Connect server limit {LIMIT_ACCESS_TIME}ms result:{result}");
                    tcpClient.Close();
                    return result;
                }
            }
            catch (Exception ex)
            {
                logger.Debug($"Connect server exception:" + ex.Message);
                return false;
            }
        }

        public void ChangeLine(CDNType line)
        {
            // In debug mode the request is ignored: the line stays the same and no event is
            // published.
            if (appHelper.IsDebugModel)
                return;
            logger.Debug($"Change current CDN line:{currentLine} to:{line}");
            currentLine = line;
            //发布up线路变化
            Task.Delay(100).ContinueWith((o) => { messageBus.Publish(new CDNLineChanged()); });
        }

        public CDNType CurrentLine => currentLine;

        /// <summary>
        /// Returns null whatever `useProxy` holds, so users of this provider get no proxy.
        /// </summary>
        public IWebProxy GetProxy()
        {
            return null;
        }
    }
}
