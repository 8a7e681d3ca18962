/*
 * Returns a plugin config version with the beta version as an out value, an install config for
 * stable or beta with errors, and a Cef config with a file list.
 */
using System.Collections.Generic;

namespace torsavia.Abstract
{
    public interface IPluginConfigService
    {
        string GetPluginConfigVersion(string pluginId, out string betaVersion);
        object GetPluginInstallConfig(string pluginId, bool isBeta, out string errors);
        object GetCefConfig(out List<string> updateFiles);
    }
}
