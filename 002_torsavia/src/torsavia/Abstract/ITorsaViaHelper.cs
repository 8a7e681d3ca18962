using System;
using System.Collections.Generic;

namespace torsavia.Abstract
{
    /// <summary>
    /// Calls into OBS and the native torsavia OBS plug-in.
    /// </summary>
    public interface ITorsaViaHelper
    {
        /// <summary>
        /// Tells the native plug-in that the user's plugin authority changed.
        /// </summary>
        void PublishUserAuthorityChanged();
        /// <summary>
        /// Loads a plugin's OBS module on the OBS UI thread and starts its console.
        /// </summary>
        void LoadModule(string plugin_id, string module_name);
        /// <summary>
        /// Active OBS sources, keyed by source id, with their names.
        /// </summary>
        IDictionary<string, string> GetActiveSources();
        nint GetOBSWindowHandler();
        /// <summary>
        /// Hands the native plug-in the local HTTP port.
        /// </summary>
        void SetServerPort();
        void AddSourceToCurrentScene(string source_id);
        /// <summary>
        /// False, with every output 0, when OBS has no video set up.
        /// </summary>
        bool GetOBSVideoInfo(out uint base_width, out uint base_height, out uint output_width, out uint output_height, out uint fps_num, out uint fps_den);

        public class PluginAuthorityFailedEventArgs : EventArgs
        {
            public PluginAuthorityFailedEventArgs(string pluginId, string functionId)
            {
                PluginId = pluginId;
                FunctionId = functionId;
            }

            public string PluginId { get; }
            public string FunctionId { get; }
        }
    }
}
