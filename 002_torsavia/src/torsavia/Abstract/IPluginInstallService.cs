/*
 * Plugin install operations that report success as bool: adding or removing beta info, config
 * version lookup, rollback, loading one module, and a full install that also returns errors and a
 * dictionary from string keys to string lists.
 */
using System.Collections.Generic;

namespace torsavia.Abstract
{
	public interface IPluginInstallService
	{
		bool AddBetaPluginInfo(string pluginId);
		bool RemoveBetaPluginInfo(string pluginId);
		string GetPluginConfigVersion(string pluginId, out string betaVersion);
		bool RollbackPlugin(string pluginId);
		// 加载插件模块
		bool LoadPluginModule(string pluginId, string moduleName, out string errors);
		bool InstallPlugin(string pluginId, bool isNeedDanmuServer, bool isBeta, out string errors,
			out IReadOnlyDictionary<string, IEnumerable<string>> modules);
	}
}
