/*
 * Sends usage logs to a remote logging endpoint. At construction, one background task loads a map
 * from client module names to plugin IDs, and another starts a reporting loop. Every 10 minutes,
 * starting 10 minutes after construction, the loop builds a record with the user ID, phone, a
 * persisted device ID, the channel and the active sources. It also adds, for each source whose
 * module maps to an online, paid plugin, that plugin's expiry info. `ReportSearch` sends one
 * record for a search key. Each record is wrapped in an envelope with "message", "type" and
 * "messageType" keys. `Report` posts it with a timestamp header and a hash-based sign header,
 * retrying non-success responses.
 */
using Calabash.Common;
using torsavia.Abstract;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace torsavia.Service.Implement
{
    [Inject(lifetimeType: LifetimeType.Singleton)]
    public class ReportService : IReportService
    {
        private readonly ILogger logger;
        private readonly IUserConfig userConfig;
        private readonly IAppHelper appHelper;
        private readonly ITorsaViaHelper torsaviaHelper;
        private readonly IShopService shopService;
        private readonly IChannelStorage channelStorage;
        private readonly INetworkConfiguration networkConfig;
        private readonly INetworkService networkService;

        /// <summary>
        /// Module name to plugin ID; filled on the `InitConfig` task and read on the report thread.
        /// It stays empty until the fetch completes or if the fetch fails, and then no plugins are
        /// reported.
        /// </summary>
        private Dictionary<string, string> moduleConfigures = new Dictionary<string, string>();
        /// <summary>
        /// Used both as the first delay and as the interval between reports.
        /// </summary>
        private readonly int SLEEPTIME = 600*1000; //10min

        public ReportService(ILoggerProvider loggerProvider, IUserConfig userConfig,IAppHelper appHelper,
            ITorsaViaHelper torsaviaHelper, IShopService shopService, IChannelStorage channelStorage, INetworkConfiguration networkConfig,INetworkService networkService)
        {
            this.logger = loggerProvider.GetLogger(GetType().Name);
            this.userConfig = userConfig;
            this.appHelper = appHelper;
            this.torsaviaHelper = torsaviaHelper;
            this.shopService = shopService;
            this.networkConfig = networkConfig;
            this.channelStorage = channelStorage;
            this.networkService = networkService;
            // Both start background tasks, so the constructor returns before any network work.
            this.InitConfig();
            this.StartReport();
        }

        private void InitConfig()
        {
            Task.Run(() =>
            {
                try
                {
                    //客户端模块与插件id对应表
                    var url = $"https://settings.example/plugins/info.json";
                    var response = this.networkService.CreateHttpClient().GetAsync(url).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        var value = response.Content.ReadAsStringAsync().Result;
                        // Each top-level value lists its modules under `Modules`, keyed by plugin
                        // ID. For example, `{"p1": ["a","b"]}` maps both "a" and "b" to "p1".
                        var obj = appHelper.DeserializeObject<Dictionary<string, PluginConfigureResult>>(value);
                        if (obj != null)
                        {
                            foreach (var item in obj.Values)
                            {
                                foreach (var mItem in item.Modules)
                                {
                                    var pluginId = mItem.Key;
                                    // A module that appears under two plugins keeps the first.
                                    mItem.Value.ForEach(x => { moduleConfigures.TryAdd(x, pluginId); });
                                }
                            }
                        }
                    }
                    else
                    {
                        logger.Error($"InitConfig Error StatusCode:{response.StatusCode}");
                    }
                }
                catch (Exception e)
                {
                    logger.Error($"InitConfig Exception:{e.Message}");
                }
            });
        }
        private void StartReport()
        {
            Task.Run(() =>
            {
                // The first report goes out only after one full interval.
                Thread.Sleep(SLEEPTIME);
                while (true)
                {
                    try
                    {
                        Dictionary<string, object> dic = new Dictionary<string, object>();
                        // The keys of the active sources double as module names for the plugin
                        // lookup.
                        var sources = this.torsaviaHelper.GetActiveSources();
                        SourceLogRequest sourceLog = new SourceLogRequest()
                        {
                            UserId = userConfig.Id,
                            PhoneNumber = userConfig.Phone,
                            DeviceId = GetDeviceId(),
                            Channel = GetChannel(),
                            Sources = sources.ToDictionary(x => x.Key, x => x.Value),
                            Plugins = GetPluginsInfo(sources.Keys)
                        };

                        // The three keys form the envelope; "type" tells this periodic record
                        // apart from "shop_search".
                        dic.Add("message", sourceLog);
                        dic.Add("type", "shop");
                        dic.Add("messageType", "torsavia");

                        var log = appHelper.SerializeObject(dic);
                        Report(log);
                    }
                    catch (Exception e)
                    {
                        // A failure skips only this round; the loop goes on after the next sleep.
                        logger.Error("StartReport Exception:" + e.Message);
                    }

                    Thread.Sleep(SLEEPTIME);
                }
            });
        }

        public void ReportSearch(string customeSearchKey)
        {
            // Fire-and-forget: the caller never waits and never sees errors, which are only
            // logged.
            Task.Run(() =>
            {
                try
                {
                    Dictionary<string, object> dic = new Dictionary<string, object>();
                    var searchLog = new SearchLogRequest()
                    {
                        SearchKey = customeSearchKey,
                        Channel = GetChannel()
                    };

                    dic.Add("message", searchLog);
                    dic.Add("type", "shop_search");
                    dic.Add("messageType", "torsavia");

                    var log = appHelper.SerializeObject(dic);
                    Report(log);
                }
                catch (Exception e)
                {
                    logger.Error("ReportSearch Exception:" + e.Message);
                }
            });
        }
        private class SourceLogRequest
        {
            public string UserId { get; set; }
            public string PhoneNumber { get; set; }
            public string DeviceId { get; set; }
            public string Channel { get; set; }
            public Dictionary<string, string> Sources { get; set; }
            public Dictionary<string, string> Plugins { get; set; }
        }

        private class SearchLogRequest
        {
            public string SearchKey { get; set; }
            public string Channel { get; set; }
        }

        private Dictionary<string, string> GetPluginsInfo(IEnumerable<string> sources)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>();
            // A null or empty input returns an empty map.
            if (sources == null || sources.Count() == 0)
            {
                return dic;
            }
            foreach (var source in sources)
            {
                // Sources without a mapping are skipped silently; a mapped plugin missing from
                // `PluginList` is only logged.
                if (moduleConfigures.TryGetValue(source, out string pluginId))
                {
                    var plugin = shopService.PluginList.FirstOrDefault(x => x.Id == pluginId);
                    if (plugin != null)
                    {
                        // Only plugins that are both online and paid are included. `TryAdd` keeps
                        // one entry when several sources map to the same plugin, so sources "a"
                        // and "b" under "p1" give one "p1" entry.
                        if (plugin.IsOnline && plugin.IsCharge)
                        {
                            dic.TryAdd(pluginId, plugin.ExpireInfo);
                        }
                    }
                    else
                    {
                        logger?.Debug($"未找到pluginId:{pluginId}对应的插件");
                    }
                }
            }

            return dic;
        }

        private string GetDeviceId()
        {
            // The device ID is created once with a new GUID and stored, so later reports reuse it.
            this.channelStorage.GetValue("torsavia", "deviceId", out string deviceId);
            if (string.IsNullOrEmpty(deviceId))
            {
                deviceId = Guid.NewGuid().ToString();
                this.channelStorage.SetValue("torsavia", "deviceId", deviceId);
            }
            return deviceId;
        }

        private string GetChannel()
        {
            this.channelStorage.GetValue("Provider", "torsavia", out string channel);
            if (string.IsNullOrEmpty(channel))
            {
                // A missing channel becomes an empty string.
                channel = "";
            }
            return channel;
        }

        public void Report(string param)
        {
            var url = $"https://logger.example/api/log";
            var result = HttpPostAsync(url, param);
            // Relies on the "Exception" and "StatusCode" prefixes from `HttpPostAsync`. A
            // successful response body that contains either word is also logged as an error.
            if (string.IsNullOrEmpty(result) || result.Contains("Exception")|| result.Contains("StatusCode"))
            {
                logger.Error("Report Error:" + result);
            }
        }

        /// <summary>
        /// Runs synchronously despite its name: every network call blocks on `.Result`.
        /// </summary>
        private string HttpPostAsync(string url, string paramJson)
        {
            try
            {
                string lastError = "";
                using var client = new HttpClient();

                // Local time minus 1970-01-01 gives a millisecond count, which is sent as the
                // "timespan" header and also goes into the sign.
                var ts = DateTime.Now - new DateTime(1970, 1, 1, 0, 0, 0, 0);
                var timespan = Convert.ToInt64(ts.TotalMilliseconds).ToString();

                var sign = "SIGN_SALT_PLACEHOLDER" + timespan + "SIGN_SALT_PLACEHOLDER";
                // The sign is a hash of the timestamp wrapped in a fixed string on both sides; the
                // timestamp travels with it in its own header.
                var val = appHelper.GetHashValue(sign);

                client.DefaultRequestHeaders.Add("sign", val);
                client.DefaultRequestHeaders.Add("timespan", timespan);

                //无DNS重试机制
                for (int i = 0; i < 3; i++)
                {
                    // A new `StringContent` is built for each attempt.
                    HttpContent hc = new StringContent(paramJson, System.Text.Encoding.UTF8, "application/json");
                    using var response = client.PostAsync(url, hc).Result;
                    // There are up to 3 attempts, with a 2-second sleep after each non-success
                    // response, including the last. A request that keeps failing therefore takes
                    // at least 6 s and returns the last status string. A thrown exception ends the
                    // retries at once.
                    if (response.IsSuccessStatusCode)
                    {
                        return  response.Content.ReadAsStringAsync().Result;
                    }
                    else
                    {
                        lastError = $"StatusCode：{response.StatusCode}";
                        System.Threading.Thread.Sleep(2 * 1000);
                    }
                }
                return lastError;
            }
            catch (Exception ex)
            {
                return $"Exception：" + ex.Message;
            }
        }
    }
}
