/*
 * Supplies fixed identity values to the host: the single-instance mutex name and app id, set once
 * in the constructor, plus a constant title and company.
 */
namespace torsavia.App
{
	[System.Reflection.Obfuscation(Exclude = true)]
	internal class AppHostConfigure : Calabash.Common.IApplicationHostConfigure
	{
		internal AppHostConfigure()
		{
			this.ApplicationMutexName = "calabash.mutext.torsavia.app";
			this.AppId = "torsavia";
		}
		public string ApplicationMutexName { get; }
		public string AppId { get; }
		public string AppTitle { get => "OBS插件中心"; }
		public string Company { get => "torsavia"; }
	}
}
