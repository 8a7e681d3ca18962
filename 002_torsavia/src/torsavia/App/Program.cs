/*
 * Entry point that sets process-wide TLS rules, stops if another instance already holds the named
 * mutex, then builds and runs the app host with a cef folder beside the executable, this
 * assembly's name and a listener port.
 */
using Calabash.App.Common;
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows;
using Microsoft.AspNetCore.Routing;
using System.Runtime.InteropServices;
using Microsoft.Win32;

 namespace torsavia.App
{
	class Program
	{
		/// <summary>
		/// Accepts a server certificate only when the platform reported no policy errors, such as a
		/// name mismatch or a broken chain.
		/// </summary>
		private static bool RemoteCertificateValidationCallback(System.Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			return sslPolicyErrors == SslPolicyErrors.None;
		}

		[STAThread]
		[Obfuscation(Exclude = true)]
		public static void Main(string[] args)
		{
			// Both settings apply to every ServicePointManager-based connection in the process, so
			// they run before any host code starts; SecurityProtocol is limited to TLS 1.2 alone.
			ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(RemoteCertificateValidationCallback);
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

			var configure = new AppHostConfigure();
			var startup_controller = new StartupController();

			// Creates the named mutex from AppHostConfigure and requests initial ownership of it; a
			// second instance finds it taken and exits. The using keeps it alive until Main ends.
			using var mutex = new Mutex(true, configure.ApplicationMutexName, out var createdNew);
			if (!createdNew)
			{
				return;
			}

			var environment_path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cef");
			var environment_paths = new string[] { environment_path };

			var current_assembly_name = typeof(Program).Assembly.GetName().Name;
			var assemblies = new string[] { current_assembly_name };

			var listener_port = FreePort.GetAvailablePort();
			var app_host = new TorsaViaAppHost(configure, startup_controller, environment_paths, assemblies , listener_port);

			app_host.Startup(args);
		}
	}
}
