using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Calabash.App.Common
{
    /// <summary>
    /// Starts the application: file logging, the native DLL search path, one ASP.NET Core host on
    /// 127.0.0.1:listener_port that holds the container ([Inject] classes of the given assemblies
    /// and the host's own services), the WebSocket routes and the controllers. Once the host runs,
    /// the port is published in named shared memory and a named event is set; then the
    /// ICalabashApplication runs, and when it returns the components and the host are stopped.
    /// A failure before the application runs is handed to the start-up controller's Abort.
    /// </summary>
    public class AppHost<TStartup> where TStartup : Startup
    {
        private readonly IApplicationHostConfigure configure;
        private readonly IStartupController startupController;
        private readonly string[] environment_path;
        private readonly string[] assemblies;
        private readonly int listener_port;

        public AppHost(IApplicationHostConfigure configure, IStartupController startupController, string[] environment_path, string[] assemblies, int listener_port)
        {
            this.configure = configure;
            this.startupController = startupController;
            this.environment_path = environment_path;
            this.assemblies = assemblies;
            this.listener_port = listener_port;
        }

        public void Run(string[] args)
        {
            ILogger logger = null;
            IHost host = null;
            MemoryMappedFile port_memory = null;
            EventWaitHandle port_ready_event = null;
            ICalabashApplication application;
            try
            {
                var logger_provider = new FileLoggerProvider(this.GetAppDataPath(this.configure));
                logger = logger_provider.GetLogger("AppHost");
                logger.Info($"{this.configure.AppId} starting on port {this.listener_port}");
                this.AddEnvironmentPath();
                host = this.CreateHost(args, logger_provider);
                this.startupController.Process(3);
                host.Start();
                this.startupController.Process(6);

                port_memory = MemoryMappedFile.CreateOrOpen(this.GetHttpPortShareMemory(), sizeof(int));
                using (var accessor = port_memory.CreateViewAccessor(0, sizeof(int)))
                {
                    accessor.Write(0, this.listener_port);
                }
                port_ready_event = new EventWaitHandle(false, EventResetMode.ManualReset, this.GetHttpPortReadyEventName());
                port_ready_event.Set();
                this.startupController.Process(9);

                application = host.Services.GetRequiredService<ICalabashApplication>();
            }
            catch (Exception err)
            {
                logger?.Error($"start failed: {err}");
                port_ready_event?.Dispose();
                port_memory?.Dispose();
                host?.Dispose();
                this.startupController.Abort(err.Message, this.configure.AppTitle);
                return;
            }

            try
            {
                var exit_code = application.Run();
                logger.Info($"application exited with {exit_code}");
            }
            finally
            {
                host.Services.GetRequiredService<IComponentManger>().ShutDown();
                host.StopAsync().GetAwaiter().GetResult();
                host.Dispose();
                port_ready_event.Dispose();
                port_memory.Dispose();
                logger.Info("host stopped");
            }
        }

        /// <summary>
        /// Builds the host without starting it. Configuration is the default host configuration
        /// with the content root at the application's folder, so "appsettings.json" beside the
        /// application is read.
        /// </summary>
        internal IHost CreateHost(string[] args, ILoggerProvider loggerProvider)
        {
            var assemblies = this.assemblies.Select(p => Assembly.Load(new AssemblyName(p))).ToList();
            var message_bus = new MessageBus(loggerProvider);
            var register = new WebSocketMessageHandlerRegister(loggerProvider);

            return Host.CreateDefaultBuilder()
                .UseContentRoot(AppContext.BaseDirectory)
                .ConfigureWebHostDefaults(web => web
                    .UseStartup<TStartup>()
                    .ConfigureKestrel(options => options.Listen(IPAddress.Loopback, this.listener_port)))
                .ConfigureServices(services =>
                {
                    services.AddSingleton(this.configure);
                    services.AddSingleton(this.startupController);
                    services.AddSingleton<IAppCommandLineArgs>(new AppCommandLineArgs(args));
                    services.AddSingleton<IAppConfigure>(new AppConfigure(this.listener_port));
                    services.AddSingleton(loggerProvider);
                    services.AddSingleton<IMessageBus>(message_bus);
                    services.AddSingleton<ICalabashServiceProvider>(p => new CalabashServiceProvider(p));
                    services.AddSingleton<IComponentManger, ComponentManager>();
                    services.AddSingleton<IViewModelFactory, ViewModelFactory>();
                    services.AddSingleton(register);
                    services.AddSingleton<IWebSocketMessageHandlerRegister>(register);

                    var mvc = services.AddControllers();
                    foreach (var assembly in assemblies)
                    {
                        mvc.AddApplicationPart(assembly);
                    }
                    InjectRegistration.AddInjectServices(services, assemblies);
                })
                .Build();
        }

        /// <summary>
        /// Puts the environment folders in front of PATH, where the native loader looks for DLLs.
        /// </summary>
        private void AddEnvironmentPath()
        {
            var path = Environment.GetEnvironmentVariable("PATH");
            var folders = this.environment_path.Append(path).Where(p => !string.IsNullOrEmpty(p));
            Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator.ToString(), folders));
        }

        protected virtual string GetHttpPortShareMemory()
        {
            return $"CALABASH.{this.configure.AppId.ToUpperInvariant()}.HTTP_PORT";
        }

        protected virtual string GetHttpPortReadyEventName()
        {
            return $"CALABASH.{this.configure.AppId.ToUpperInvariant()}.HTTP_PORT_READY";
        }

        protected virtual string GetAppDataPath(IApplicationHostConfigure configure)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), configure.AppId);
        }
    }
}
