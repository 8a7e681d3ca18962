/*
 * Specializes the shared AppHost for this app: it supplies the names used to publish the HTTP port
 * and to signal that it is ready, and the per-user data folder.
 */
using Calabash.App.Common;
using Calabash.Common;
using System;
using System.IO;
using System.Windows;

namespace torsavia.App
{
	internal class TorsaViaAppHost : AppHost<TorsaViaStartup>
	{
		public TorsaViaAppHost(IApplicationHostConfigure configure, IStartupController startupController, string[] environment_path, string[] assemblies , int listener_port) : base(configure, startupController, environment_path, assemblies, listener_port)
		{
			// Set in the constructor, so the flag is already in the process environment when Run
			// starts.
			Environment.SetEnvironmentVariable("__ENABLED_WEBSOCKET__", "TRUE");
		}

		internal void Startup(string[] args)
		{
			this.Run(args);
		}

		protected override string GetHttpPortShareMemory()
		{
			// The shared-memory name and the ready-event name below form a pair, so a change to
			// one should be made to the other and to anything that reads them.
			return "CALABASH.TORSAVIA.HTTP_PORT";
		}

		protected override string GetHttpPortReadyEventName()
		{
			return "CALABASH.TORSAVIA.HTTP_PORT_READY";
		}

		/// <summary>
		/// With Company "torsavia" and AppId "torsavia" this gives %AppData%\torsavia\logs\torsavia.
		/// With no company it gives %AppData%\torsavia.
		/// </summary>
		protected override string GetAppDataPath(IApplicationHostConfigure configure)
		{
			var app_id = configure.AppId;
			var app_log_path = "";

			if (!string.IsNullOrEmpty(configure.Company))
			{
				app_log_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), configure.Company, "logs", app_id);
			}
			else
			{
				app_log_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), app_id);
			}

			return app_log_path;
		}
	}
}
