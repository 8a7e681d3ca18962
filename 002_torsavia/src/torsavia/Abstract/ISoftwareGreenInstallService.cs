/*
 * Checks, starts and installs software by plugin id; starting takes needParas, which defaults to
 * false.
 */
namespace torsavia.Abstract
{
    public interface ISoftwareGreenInstallService
    {
        bool IsSoftwareInstalled(string pluginId);

        void StartSoftware(string pluginId, bool needParas = false);

        bool InstallSoftware(string pluginId, bool isNeedDanmuServer, bool needParas, out string errors);
    }
}
