/*
 * Checks, starts and installs software keyed by plugin id; install reports errors through an out
 * string.
 */
namespace torsavia.Abstract
{
    public interface ISoftwareInstallService
    {
        bool IsSoftwareInstalled(string pluginId);

        void StartSoftware(string pluginId, bool needParas = false);

        bool InstallSoftware(string pluginId, bool isNeedDanmuServer, bool needParas, out string errors);
    }
}
