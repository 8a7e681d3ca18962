/*
 * Uninstalls plugins by running each attached module's uninstall script and recording the plugin's
 * ID. The IDs are kept in a set that is persisted to `uninstall.json` as a "plugins" entry. The
 * constructor loads that set once. `UninstallPlugin` reads the plugin's install config, runs the
 * scripts in order, stops at the first non-zero exit code, and records the plugin only after every
 * script succeeds. `RemoveUninstallInfo` removes an ID, and both writers rewrite the whole file
 * from the in-memory set.
 */
using Calabash.Common;
using torsavia.Abstract;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace torsavia.Service.Implement
{
    [Inject(lifetimeType: LifetimeType.Singleton)]
    public class PluginUninstallService : IPluginUninstallService
    {
        private readonly ILogger logger;
        private readonly IAppHelper appHelper;
        private readonly IPluginConfigService pluginConfigService;
        /// <summary>
        /// Both the uninstall list and the plugin folders live under the roaming AppData "torsavia"
        /// folder.
        /// </summary>
        private string hostPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "torsavia");
        /// <summary>
        /// Set by `LoadLocalConfig` during construction; both save paths write to it.
        /// </summary>
        private string ConfigFilePath;
        /// <summary>
        /// Starts empty, so a missing or empty file leaves no plugins recorded.
        /// </summary>
        private HashSet<string> uninstallPlugins = new HashSet<string>();

        public PluginUninstallService(ILoggerProvider loggerProvider,IAppHelper appHelper, IPluginConfigService pluginConfigService)
        {
            this.logger = loggerProvider.GetLogger(GetType().Name);
            this.appHelper = appHelper;
            this.pluginConfigService = pluginConfigService;
            this.LoadLocalConfig();
        }

        private void LoadLocalConfig()
        {
            ConfigFilePath = Path.Combine(hostPath, "plugins", "uninstall.json");
            var json = appHelper.LoadFile(ConfigFilePath);

            if (!string.IsNullOrEmpty(json))
            {
                // The file is expected to hold an object whose "plugins" key maps to an array of
                // plugin IDs.
                var obj = appHelper.DeserializeObject<Dictionary<string, HashSet<string>>>(json);
                if (obj != null)
                {
                    var plugins = obj["plugins"];
                    if (plugins != null)
                    {
                        // Replaces the empty starting set with the loaded one.
                        this.uninstallPlugins = plugins;
                    }
                }
            }
        }

        public bool UninstallPlugin(string pluginId)
        {
            try
            {
                logger.Debug($"Uninstall plugin:{pluginId} start");
                //获取插件配置
                var installCfg = this.pluginConfigService.GetPluginInstallConfig(pluginId, false, out var errMsg) as PluginInstallConfig;
                if (installCfg != null)
                {
                    var attachCfg = installCfg.Attach;
                    if (attachCfg != null && attachCfg.Any())
                    {
                        foreach (var item in attachCfg)
                        {
                            var key = item.Key;
                            var val = item.Value;
                            // For example, Category "mods", key "x1" and Uninstall "un.bat" give
                            // `<AppData>/torsavia/mods/x1/un.bat`.
                            var unisntallPath = Path.Combine(hostPath, val.Category, key, val.Uninstall ?? "");

                            // Without the reset, `Path.Combine` with an empty last part would give
                            // the module folder; an empty path is passed to `RunBat` instead.
                            if (string.IsNullOrEmpty(val.Uninstall))
                            {
                                unisntallPath = "";
                            }

                            // A non-zero exit code stops here: later modules are skipped and the
                            // plugin is not recorded, though earlier scripts have already run.
                            int t = appHelper.RunBat(unisntallPath, out string result);
                            if (t != 0)
                            {
                                logger.Error($"Uninstall plugin:{pluginId} {val.Name}模块卸载脚本执行失败: {result}");
                                return false;
                            }
                        }
                    }

                    // Reached only after every attached script returned 0, or when there are no
                    // attachments.
                    this.UninstallPluginSelf(pluginId);

                    logger.Debug($"Uninstall plugin:{pluginId} end");
                    return true;
                }
                else
                {
                    logger.Error($"Uninstall plugin:{pluginId} can't get install config: {errMsg}");
                }

                return false;
            }
            catch (Exception e)
            {
                logger.Error($"Uninstall plugin:{pluginId} exception: {e.Message}");
                return false;
            }
        }

        //将卸载信息保存到本地文件
        private bool UninstallPluginSelf(string pluginId)
        {
            // Adding an ID that is already present changes nothing, but the file is still
            // rewritten.
            this.uninstallPlugins.Add(pluginId);
            var errObj = new Dictionary<string, object>();
            errObj.Add("plugins", this.uninstallPlugins);
            var errJson = this.appHelper.SerializeObject(errObj);
            this.appHelper.SaveFile(errJson,this.ConfigFilePath);
            return true;
        }

        public void RemoveUninstallInfo(string pluginId)
        {
            // An unknown ID leaves both the set and the file untouched.
            if (this.uninstallPlugins.Contains(pluginId))
            {
                this.uninstallPlugins.Remove(pluginId);
                var errObj = new Dictionary<string, object>();
                errObj.Add("plugins", this.uninstallPlugins);
                var errJson = this.appHelper.SerializeObject(errObj);
                this.appHelper.SaveFile(errJson, this.ConfigFilePath);
            }
        }
    }
}
