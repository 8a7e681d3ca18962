/*
 * Loads stable and beta plugin version lists from two configured addresses when the service is
 * built, keeping one download host and one plugin-id-to-version map for each. Version queries read
 * those maps, and install queries pick the stable or beta host and map, build a per-version JSON
 * address and parse the downloaded file into a PluginInstallConfig. ParseZipFile turns each
 * zip-and-manifest section into a ZipFileModel, for plugin configs and for the runtime file list
 * in GetCefConfig alike. Every HTTP call blocks on .Result, and failures are logged and returned
 * as null or empty state instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Calabash.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using torsavia.Abstract;

namespace torsavia.Service
{
    /// <summary>
    /// As a singleton, the constructor runs once, so the maps are loaded once unless
    /// GetPluginInstallConfig later finds an empty host and calls InitConfig again.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    public class PluginConfigService:IPluginConfigService
    {
        private readonly ILogger logger;
        private readonly INetworkConfiguration networkConfig;
        private readonly INetworkService networkService;
        private readonly IAppHelper appHelper;
        /// <summary>
        /// An empty host means no usable config is loaded; GetPluginInstallConfig uses that as its
        /// signal to reload.
        /// </summary>
        private string downloadHost = "";
        private string betaDownloadHost = "";
        /// <summary>
        /// Maps plugin id to version string, taken from the "list" object of the stable config;
        /// pluginBetaVersionDict holds the same for the beta config.
        /// </summary>
        private Dictionary<string, string> pluginVersionDict = new Dictionary<string, string>();
        private Dictionary<string, string> pluginBetaVersionDict = new Dictionary<string, string>();

        public PluginConfigService(ILoggerProvider loggerProvider,INetworkConfiguration networkConfig,INetworkService networkService,IAppHelper appHelper)
        {
            this.logger=loggerProvider.GetLogger(this.GetType().Name);
            this.networkConfig = networkConfig;
            this.networkService = networkService;
            this.appHelper = appHelper;
            // Network requests run synchronously inside the constructor; because InitConfig
            // catches everything, construction still succeeds when the server cannot be reached,
            // just with empty hosts and maps.
            InitConfig();
        }

        /// <summary>
        /// Fetches stable, then beta, and replaces each host and map pair only when its fetch
        /// returns non-null, so a failed fetch keeps whatever was loaded before.
        /// </summary>
        private void InitConfig()
        {
            try
            {
                logger.Debug("Start Init Plugin Config");
                string host, url;
                url = networkConfig.DownloadConfig;
                var result = GetPluginVersionConfig(url,out host);
                if (result != null)
                {
                    downloadHost = host;
                    // Clear empties the old dictionary instance before the field is pointed at the
                    // new one, so any code still holding the old reference sees it empty.
                    pluginVersionDict.Clear();
                    pluginVersionDict = result;
                }
                url = networkConfig.DownloadBeta;
                result = GetPluginVersionConfig(url, out host);
                if (result != null)
                {
                    betaDownloadHost= host;
                    pluginBetaVersionDict.Clear();
                    pluginBetaVersionDict = result;
                }
                logger.Debug("End Init Plugin Config");
            }
            catch (Exception e)
            {
                var m = "InitConfig Exception：" + e.Message;
                logger.Error(m);
                // The catch resets both pairs, leaving empty hosts that make the next
                // GetPluginInstallConfig call try InitConfig again.
                downloadHost = "";
                pluginVersionDict.Clear();
                betaDownloadHost = "";
                pluginBetaVersionDict.Clear();
            }
        }

        /// <summary>
        /// Returns null when the request or parsing throws, or the status is not a success, so
        /// InitConfig keeps the list and host it holds.
        /// </summary>
        private Dictionary<string, string> GetPluginVersionConfig(string url,out string host)
        {
            // The out parameter is set first so every return path, including the early null,
            // leaves host defined.
            host = "";
            try
            {
                var dict = new Dictionary<string, string>();
                using (var client =  networkService.CreateHttpClient())
                {
                    var response =client.GetAsync(url).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        var obj = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                        host = obj["host"].Value<string>();
                        foreach (var o in obj["list"].Value<JToken>())
                        {
                            var p = o.ToObject<JProperty>();
                            var key = p.Name;
                            var value = p.Value.ToString();
                            // TryAdd ignores a key already present instead of throwing.
                            dict.TryAdd(key, value);
                        }
                    }
                    else
                    {
                        return null;
                    }

                    return dict;
                }
            }
            catch (Exception e)
            {
                var m = "GetPluginVersionConfig:"+url+" Exception：" + e.Message;
                logger.Error(m);
                host = "";
                return null;
            }
        }

        public string GetPluginConfigVersion(string pluginId,out string betaVersion)
        {
            betaVersion = "";
            try
            {
                if (pluginBetaVersionDict.ContainsKey(pluginId))
                {
                    betaVersion = pluginBetaVersionDict[pluginId];
                }
                var version = "1.0.0.0";
                if (pluginVersionDict.ContainsKey(pluginId))
                {
                    version = pluginVersionDict[pluginId];
                }
                return version;
            }
            catch (Exception e)
            {
                logger.Error("GetPluginConfigVersion Exception:" + e.Message);
                return "1.0.0.0";
            }
        }


        /// <summary>
        /// Returns a PluginInstallConfig typed as object, or null with errors set to a user-facing
        /// message. The paths are: no host even after a reload, plugin id not in the chosen map, a
        /// non-success status, or any exception while downloading or parsing.
        /// </summary>
        public object GetPluginInstallConfig(string pluginId,bool isBeta,out string errors)
        {
            errors = "";
            try
            {
                // The local shadows the field, which is why the field is read through
                // this.downloadHost.
                var downloadHost = isBeta?betaDownloadHost:this.downloadHost;
                if (string.IsNullOrEmpty(downloadHost))
                {
                    logger.Debug("未发现服务器下载主机，重新解析");
                    // Only one reload is tried, and it refreshes both stable and beta data even
                    // though only one of them is needed here.
                    InitConfig();
                    downloadHost = isBeta ? betaDownloadHost : this.downloadHost;
                    if (string.IsNullOrEmpty(downloadHost))
                    {
                        errors = "未找到服务器下载主机，请检查网络";
                        return null;
                    }
                }
                // The map is chosen after the possible reload so that it reflects the freshly
                // loaded data.
                var dict = isBeta ? pluginBetaVersionDict : pluginVersionDict;
                if (!dict.ContainsKey(pluginId))
                {
                    errors = "服务器未发现当前插件，请检查网络";
                    return null;
                }
                var version = dict[pluginId];
                // Parsed as (IsDebugModel || isBeta) ? "_dev" : "", so beta requests always use
                // the dev file and stable requests use it in debug mode.
                var dev = appHelper.IsDebugModel||isBeta ? "_dev" : "";
                var downloadPath = $"{downloadHost}/{pluginId}/{version}/update{dev}.json";
                //下载文件内容
                using (var client = networkService.CreateHttpClient())
                {
                    var response = client.GetAsync(downloadPath).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        var v = new PluginInstallConfig();
                        var obj = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                        // version, plugin_id, friend_name and modules are read without presence or
                        // type checks, unlike the optional sections below. Property names match
                        // ignoring case.
                        v.Version = obj.GetValue("version", StringComparison.OrdinalIgnoreCase).Value<string>();
                        v.PluginId = obj.GetValue("plugin_id", StringComparison.OrdinalIgnoreCase).Value<string>();
                        v.FriendName = obj.GetValue("friend_name", StringComparison.OrdinalIgnoreCase).Value<string>();
                        v.Modules = new Dictionary<string, List<string>>();

                        var ms = obj.GetValue("modules", StringComparison.OrdinalIgnoreCase).Value<JObject>();
                        foreach (var m in ms)
                        {
                            // Each module value is read as an array whose items are converted to
                            // strings.
                            v.Modules.TryAdd(m.Key, m.Value.Value<JArray>().Select(p => p.Value<string>()).ToList());
                        }

                        JToken token;
                        if (obj.TryGetValue("attach", StringComparison.OrdinalIgnoreCase, out token)&&token.Type==JTokenType.Object)
                        {
                            // An attach entry is kept only when it is an object with string name,
                            // category, install and uninstall plus a boolean requireAdministrator;
                            // any missing or mistyped field skips the whole entry through
                            // continue.
                            foreach (var pair in token.Value<JObject>())
                            {
                                if (pair.Value.Type != JTokenType.Object)
                                {
                                    continue;
                                }

                                var key = pair.Key;
                                var name = string.Empty;
                                var category = string.Empty;
                                var requireAdministrator = false;
                                var install = string.Empty;
                                var uninstall = string.Empty;

                                JToken obj1;
                                var tObj = pair.Value.Value<JObject>();
                                if (tObj.TryGetValue("name", StringComparison.OrdinalIgnoreCase, out obj1) &&
                                    obj1.Type == JTokenType.String)
                                {
                                    name = obj1.Value<string>();
                                }
                                else
                                {
                                    continue;
                                }

                                if (tObj.TryGetValue("category", StringComparison.OrdinalIgnoreCase, out obj1) &&
                                    obj1.Type == JTokenType.String)
                                {
                                    category = obj1.Value<string>();
                                }
                                else
                                {
                                    continue;
                                }

                                if (tObj.TryGetValue("requireAdministrator", StringComparison.OrdinalIgnoreCase, out obj1) &&
                                    obj1.Type == JTokenType.Boolean)
                                {
                                    requireAdministrator = obj1.Value<bool>();
                                }
                                else
                                {
                                    continue;
                                }

                                if (tObj.TryGetValue("install", StringComparison.OrdinalIgnoreCase, out obj1) &&
                                    obj1.Type == JTokenType.String)
                                {
                                    install = obj1.Value<string>();
                                }
                                else
                                {
                                    continue;
                                }

                                if (tObj.TryGetValue("uninstall", StringComparison.OrdinalIgnoreCase, out obj1) &&
                                    obj1.Type == JTokenType.String)
                                {
                                    uninstall = obj1.Value<string>();
                                }
                                else
                                {
                                    continue;
                                }

                                // Attach is created lazily, so it stays null when the section is
                                // absent or no entry passes the checks.
                                if (v.Attach == null)
                                {
                                    v.Attach = new Dictionary<string, AttachModel>();
                                }

                                v.Attach.Add(key, new AttachModel()
                                {
                                    Name = name,
                                    Category = category,
                                    RequireAdministrator = requireAdministrator,
                                    Install = install,
                                    Uninstall = uninstall
                                });
                            }
                        }
                        // The 64bit, 32bit, data and common sections are optional; each model
                        // property is left unset when its key is missing or not an object.
                        if (obj.TryGetValue("64bit", StringComparison.OrdinalIgnoreCase, out token)&&token.Type==JTokenType.Object)
                        {
                            v.Bit64 = ParseZipFile(token.Value<JObject>());
                            
                        }
                        if (obj.TryGetValue("32bit", StringComparison.OrdinalIgnoreCase, out token)&&token.Type==JTokenType.Object)
                        {
                            v.Bit32 = ParseZipFile(token.Value<JObject>());
                        }
                        if (obj.TryGetValue("data", StringComparison.OrdinalIgnoreCase, out token)&&token.Type==JTokenType.Object)
                        {
                            v.Data = ParseZipFile(token.Value<JObject>());
                        }
                        if (obj.TryGetValue("common", StringComparison.OrdinalIgnoreCase, out token)&&token.Type==JTokenType.Object)
                        {
                            v.Common = ParseZipFile(token.Value<JObject>());
                        }
                        // Non-object entries are skipped, and AttachItems is created only when the
                        // first entry is added, so it stays null otherwise.
                        if (obj.TryGetValue("attach_items", StringComparison.OrdinalIgnoreCase, out token)&&token.Type==JTokenType.Object)
                        {
                            foreach (var pair in token.Value<JObject>())
                            {
                                if (pair.Value.Type != JTokenType.Object)
                                {
                                    continue;
                                }
                                var key = pair.Key;
                                var value = ParseZipFile(pair.Value.Value<JObject>());
                                if (value != null)
                                {
                                    if (v.AttachItems == null)
                                    {
                                        v.AttachItems = new Dictionary<string, ZipFileModel>();
                                    }
                                    v.AttachItems.Add(key, value);
                                }
                            }
                        }

                        return v;
                    }

                    // The error text here differs from the one in the catch, which lets a caller
                    // tell a bad status code apart from a download or parse failure.
                    logger.Error($"GetPluginInstallConfig {downloadPath} wrong statuscode：{response.StatusCode}!");
                    errors="无法读取当前插件配置文件，请检查网络";
                    return null;
                }

            }
            catch (Exception e)
            {
                logger.Error("GetPluginInstallConfig Exception: " + e.Message);
                errors="解析服务器插件配置文件出错，请检查网络";
                return null;
            }
        }
        /// <summary>
        /// Returns the "64bit" section of a fixed runtime file list as a ZipFileModel, or null when
        /// that section is missing, the status fails or an exception occurs. updateFiles is never
        /// null; it is filled from the "update_files" array even when no 64bit section exists. It
        /// may hold a partial list if an exception stops the loop.
        /// </summary>
        public object GetCefConfig(out List<string> updateFiles)
        {
            updateFiles = new List<string>();
            try
            {
                string downloadPath = "https://download.example/torsavia/runtime/cef/cefFileList.json";
                //下载文件内容
                using (var client = networkService.CreateHttpClient())
                {
                    var response = client.GetAsync(downloadPath).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        ZipFileModel bit64 = null;
                        var obj = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                        JToken token;
                        if (obj.TryGetValue("64bit", StringComparison.OrdinalIgnoreCase, out token)&&token.Type==JTokenType.Object)
                        {
                            bit64 = ParseZipFile(token.Value<JObject>());
                        }

                        if (obj.TryGetValue("update_files", StringComparison.OrdinalIgnoreCase, out token)&&token.Type==JTokenType.Array)
                        {
                            foreach (var token1 in token.Value<JArray>())
                            {
                                // Each array item is converted to a string and appended in array
                                // order.
                                updateFiles.Add(token1.Value<string>());
                            }
                        }

                        return bit64;
                    }

                    logger.Error($"GetCefConfig {downloadPath} wrong statuscode：{response.StatusCode}!");
                    return null;
                }
            }
            catch (Exception e)
            {
                logger.Error("GetCefConfig Exception: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Name is the token's JSON path inside the parsed document, e.g. "64bit" for a top-level
        /// section or "attach_items.x" for an entry x under attach_items. Zip and Manifest are
        /// written to without being created here, and this method always returns a new model, never
        /// null.
        /// </summary>
        private ZipFileModel ParseZipFile(JObject obj)
        {
            var rs = new ZipFileModel();
            rs.Name = obj.Path;
            JToken token;
            if (obj.TryGetValue("zip", StringComparison.OrdinalIgnoreCase, out token)&&token.Type==JTokenType.Object)
            {
                var t= token.Value<JObject>();
                // url and hash are read without checking their token types, unlike the "zip"
                // container, which must be an object.
                if (t.TryGetValue("url", StringComparison.OrdinalIgnoreCase, out token))
                {
                    rs.Zip.Url = token.Value<string>();
                }

                if (t.TryGetValue("hash", StringComparison.OrdinalIgnoreCase, out token))
                {
                    rs.Zip.Hash = token.Value<string>();
                }
            }
            if (obj.TryGetValue("manifest", StringComparison.OrdinalIgnoreCase, out token)&&token.Type==JTokenType.Object)
            {
                foreach (var pair in token.Value<JObject>())
                {
                    var key = pair.Key;
                    var m = new FileModel();
                    // Each manifest value is read as an object without the type check used for the
                    // sections above, so a non-object entry surfaces as an exception in the
                    // caller's catch.
                    var t= pair.Value.Value<JObject>();
                    if (t.TryGetValue("url", StringComparison.OrdinalIgnoreCase, out token))
                    {
                        m.Url = token.Value<string>();
                    }

                    if (t.TryGetValue("hash", StringComparison.OrdinalIgnoreCase, out token))
                    {
                        m.Hash = token.Value<string>();
                    }
                    // Keys come from one JObject, so duplicates cannot reach this Add from a
                    // single manifest.
                    rs.Manifest.Add(key,m);
                }
            }

            return rs;
        }
    }
}
