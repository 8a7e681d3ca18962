/*
 * Uninstalls a plugin by id and separately removes its uninstall info.
 */
namespace torsavia.Abstract
{
	public interface IPluginUninstallService
	{
		bool UninstallPlugin(string pluginId);
		void RemoveUninstallInfo(string pluginId);
	}
}
