/*
 * Loads application settings for the rest of the program: the constructor prepares the notice
 * folder, then starts two background tasks. One fetches the app config through IShopService, and
 * the other fetches the OBS download address over HTTP. The constructor returns before either task
 * finishes, so callers must wait for IsReady or the Ready event before reading AboutUsUrl,
 * HelpUrl, QQ, QQLink, DefaultSearchKey or SearchRecommend. OBSDownloadUrl has no such signal and
 * stays null until its task succeeds. Failures inside the three init steps are logged instead of
 * thrown.
 */
using Calabash.Common;
using Calabash.Util.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using torsavia.Abstract;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace torsavia.Service
{
    [Inject(Calabash.Common.LifetimeType.Singleton)]
    public class AppConfig : IAppConfig
    {
        private readonly ILogger logger;
        private readonly INetworkConfiguration networkConfig;
        private readonly INetworkService networkService;
        private readonly IShopService shopService;

        /// <summary>
        /// Resolves to torsavia\notice\config.json under the user's roaming application-data
        /// folder; only its directory is created here, not the file.
        /// </summary>
        private string NoticePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "torsavia", "notice", "config.json");

        public AppConfig(ILoggerProvider loggerProvider, INetworkConfiguration networkConfig, INetworkService networkService, IShopService shopService)
        {
            this.logger = loggerProvider.GetLogger(this.GetType().Name);
            this.networkConfig = networkConfig;
            this.networkService = networkService;
            this.shopService = shopService;

            // Only the notice step runs synchronously; the other two queue their work on the
            // thread pool and return at once.
            this.InitNoticeCofnig();
            this.InitAppConfig();
            this.InitOBSConfig();
        }

        /// <summary>
        /// Publishes the notice path and makes sure its folder exists. An existing folder is left
        /// as it is, and any IO or permission error is logged and swallowed so construction
        /// continues.
        /// </summary>
        private void InitNoticeCofnig()
        {
            try
            {
                // 获取通知配置文件
                this.NoticeConfigPath = this.NoticePath;
                var fi = new FileInfo(this.NoticeConfigPath);
                //取文件目录
                var di = new DirectoryInfo(fi.DirectoryName);
                if (di == null || !di.Exists)
                {
                    di.Create();
                    File.SetAttributes(fi.DirectoryName, FileAttributes.Normal);
                }                
            }
            catch (System.Exception ex)
            {
                logger.Error("创建Notice文件夹失败 - " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on a pool thread, so Ready is raised on that thread rather than the UI thread, and
        /// handlers that touch UI must marshal. Fields come from the response's data object on
        /// success. On an empty response, success=false or a parse error they fall back to
        /// ResetData. In every path IsReady is set and Ready is raised once.
        /// </summary>
        public void InitAppConfig()
        {            
            Task.Run(() =>
            {
                logger.Debug("Start init app config");
                var raised = false;
                try
                {
                    var response = shopService.RequestAppConfig();
                    if (!string.IsNullOrEmpty(response))
                    {
                        var jObject = JObject.Parse(response);
                        // The response must be a JSON object with a boolean success; a value that
                        // cannot be read as a boolean throws and lands in the catch, which resets
                        // all fields.
                        var success = jObject["success"].Value<bool>();
                        if (success)
                        {
                            var jData = jObject["data"].Value<JToken>();
                            this.AboutUsUrl = jData["AboutUsUrl"].Value<string>();
                            this.HelpUrl = jData["HelpUrl"].Value<string>();
                            this.QQ = jData["qq"].Value<string>();
                            this.QQLink = jData["qqLink"].Value<string>();
                            // 获取搜索默认关键词
                            this.DefaultSearchKey = jData["DefaultSearchHint"].Value<string>();
                            // 搜索推荐关键词
                            this.SearchRecommend = new Dictionary<string, string>();
                            // SearchRecommend must be a JSON object: each child is read as a
                            // property, whose name becomes the key and whose value's text becomes
                            // the value. TryAdd skips a key already present instead of throwing.
                            // Example: {"a":"x","b":"y"} yields two entries, a→x and b→y.
                            foreach(var item in jData["SearchRecommend"])
                            {
                                var property = item.ToObject<JProperty>();
                                var key = property.Name;
                                var value = property.Value.ToString();
                                this.SearchRecommend.TryAdd(key, value);
                            }
                        }
                        else
                        {
                            var errors = jObject["errors"].Value<string>();
                            logger.Error("InitAppConfig Error：" + errors);
                            ResetData();
                        }
                    }
                    else
                    {
                        ResetData();
                    }
                    this.IsReady = true;
                    raised = true;
                    this.Ready?.Invoke(this, EventArgs.Empty);
                }
                catch (System.Exception ex)
                {
                    logger.Error("InitAppConfig Exception：" + ex.Message);
                    // A Ready handler that throws leaves the loaded values and raises nothing twice.
                    if (raised)
                    {
                        return;
                    }
                    // Any field already filled from a partly parsed response is overwritten here,
                    // so readers see either a complete load or the complete fallback set.
                    ResetData();
                    this.IsReady = true;
                    this.Ready?.Invoke(this, EventArgs.Empty);
                }
            });
        }

        /// <summary>
        /// Fallback values: empty strings, a fixed QQ number and an empty but non-null
        /// SearchRecommend, so code reading after Ready never meets a null dictionary.
        /// </summary>
        private void ResetData()
        {
            this.AboutUsUrl = "";
            this.HelpUrl = "";
            this.QQ = "100000001";
            this.QQLink = "";

            this.DefaultSearchKey = "";
            this.SearchRecommend = new Dictionary<string, string>();
        }

        /// <summary>
        /// Fetches a fixed JSON document and, when the status is a success and the document has an
        /// obsInfo object, takes its 64obs entry as OBSDownloadUrl. The calls block the pool thread
        /// with Result. A non-success status leaves the property unchanged, and any exception is
        /// logged.
        /// </summary>
        private void InitOBSConfig()
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    var url = "https://www.tools.example/obstoolsinfo/obsToolsInfo.json";
                    // The client is disposed when the block ends, after the body has been read.
                    using (var client = this.networkService.CreateHttpClient())
                    {
                        var response = client.GetAsync(url).Result;
                        if (response.IsSuccessStatusCode)
                        {
                            var responseData = response.Content.ReadAsStringAsync().Result;
                            var jObject = JObject.Parse(responseData);
                            var obsInfo = jObject["obsInfo"].Value<JObject>();
                            if (obsInfo != null)
                            {
                                this.OBSDownloadUrl = obsInfo["64obs"].Value<string>();
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    logger.Error("InitOBSConfig Exception：" + ex.Message);
                }
            });
        }

        public string AboutUsUrl { get; private set; }

        public string HelpUrl { get; private set; }

        public string QQ { get; private set; }

        public string QQLink { get; private set; }

        public string NoticeConfigPath { get; private set; }

        public string OBSDownloadUrl { get; private set; }

        public string DefaultSearchKey { get; private set; }

        public IDictionary<string, string> SearchRecommend { get; private set; }

        public bool IsReady { get; private set; }

        public event EventHandler Ready;
    }
}
