/*
 * Keeps a singleton, in-memory record of when each tip key was last stamped and answers whether
 * that tip is due again. UpdateLocalConfig stamps a key with the current local time and IsNeedTip
 * compares the stamp against a six-hour window, so calling UpdateLocalConfig right after a tip
 * suppresses it for the next six hours.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json.Linq;
using Calabash.Common;
using System.IO;
using torsavia.Abstract;
using torsavia.Common;
using System.Threading.Tasks;

namespace torsavia.Service
{
    [Inject(LifetimeType.Singleton)]
    public class PluginMessageControl : IPluginMessageControl
    {
        /// <summary>
        /// Maps a tip key to the local time it was last stamped, held as a yyyy-MM-dd HH:mm:ss
        /// string.
        /// </summary>
        private Dictionary<string,string> configDict = new Dictionary<string, string>();
        private readonly string LocalConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "torsavia", "token", "config.json");
        private readonly IAppHelper appHelper;
        private readonly IMessageBus messageBus;

        public PluginMessageControl(IAppHelper appHelper, IMessageBus messageBus)
        {
            this.appHelper = appHelper;
            this.messageBus = messageBus;
            // IsReady is set here, so the instance reports ready as soon as it is constructed.
            IsReady = true;
        }

        private void Test()
        {
            Task.Run(() =>
            {
                var plugins = new List<string>();
                plugins.Add("obs-cam-beauty");
                plugins.Add("advanced-scene-switcher");
                plugins.Add("live2d_plugin");
                plugins.Add("move-transition");
                plugins.Add("obs-backgroundremoval");
                plugins.Add("obs-text-slideshow");
                plugins.Add("scale-to-sound");
                plugins.Add("source-switcher");
                plugins.Add("spectralizer");
                plugins.Add("win-capture-audio");
                while (true)
                {
                    var index = new Random().Next(plugins.Count);
                    var days = 0;
                    var id = plugins[index];
                    var day = days.ToString();
                    messageBus.Publish<PluginAuthorityFailed>(new PluginAuthorityFailed(id, day));
                    Thread.Sleep(10*1000);
                }
            });
           
        }

        private void LoadLocalConfig()
        {
            Task.Run(() => {
                try
                {
                    var content = appHelper.LoadFile(LocalConfigPath);
                    if (!string.IsNullOrEmpty(content))
                    {
                        var jObject = JObject.Parse(content);
                        foreach (var p in jObject.Properties())
                        {
                            var key = p.Name;
                            var t = p.Value.ToString();
                            configDict.Add(key, t);
                        }
                    }

                    IsReady = true;
                    Console.WriteLine($"PluginMessageControl IsReady:{IsReady}");
                }
                catch (Exception)
                {
                    configDict.Clear();
                    IsReady = true;
                }
            });
           
        }

        /// <summary>
        /// An unknown key is always due; a known one is due only after more than six hours, e.g.
        /// stamped at 08:00 it is due at 14:01 but not at exactly 14:00.
        /// </summary>
        public bool IsNeedTip(string key)
        {
            if (configDict.ContainsKey(key))
            {
                var timer = DateTime.Parse(configDict[key]);
                if ((DateTime.Now - timer).TotalHours > 6) return true;
                return false;
            }
            return true;
        }

        public void UpdateLocalConfig(string key)
        {
            // Second precision is enough for the six-hour check, and DateTime.Parse in IsNeedTip
            // reads this format back.
            var timeStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // Updating an existing key in place avoids the exception Dictionary.Add throws on a
            // duplicate key.
            if (configDict.ContainsKey(key))
            {
                configDict[key] = timeStr;
                return;
            }
            configDict.Add(key, timeStr);
        }

        public bool IsReady { get; private set; }
    }
}
