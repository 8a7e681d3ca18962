using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Calabash.App.Common;
using Calabash.Common;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using torsavia.Abstract;
using torsavia.App;
using torsavia.Service;
using Xunit;

// Tests change process-wide environment variables, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace torsavia.Tests
{
    /// <summary>
    /// A temporary folder, removed on dispose.
    /// </summary>
    sealed class TempDir : IDisposable
    {
        public TempDir()
        {
            this.Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "torsavia-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(this.Path);
        }

        public string Path { get; }

        public void Dispose()
        {
            Directory.Delete(this.Path, true);
        }
    }

    /// <summary>
    /// Logs to nowhere, so no log file outlives a test.
    /// </summary>
    sealed class NullLogs : ILoggerProvider, ILogger
    {
        public ILogger GetLogger(string logName) => this;
        public void Debug(string message) { }
        public void Info(string message) { }
        public void Error(string message) { }
    }

    /// <summary>
    /// Sets an environment variable for the lifetime of the scope, then restores it.
    /// </summary>
    sealed class EnvScope : IDisposable
    {
        private readonly string name;
        private readonly string old;

        public EnvScope(string name, string value)
        {
            this.name = name;
            this.old = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(this.name, this.old);
        }
    }

    /// <summary>
    /// The program's start-up with the torsavia classes of the WebSocket jobs registered by hand,
    /// as [Inject] would register them (the scan of the whole torsavia assembly needs WPF).
    /// The sign-in service needs IAppHelper, whose signatures name WPF and WinForms types (no
    /// class implementing it can load here), so a double stands in for ILoginService. The native
    /// ITorsaViaHelper is left out: the bridge needs it only for add_source and get_obs_vide_info.
    /// </summary>
    public class TestStartup : TorsaViaStartup
    {
        public TestStartup(IConfiguration configuration) : base(configuration)
        {
        }

        public override void ConfigureServices(IServiceCollection services)
        {
            base.ConfigureServices(services);
            services.AddSingleton<IUserConfig, UserConfig>();
            services.AddSingleton<ILoginService, LoginServiceDouble>();
            services.AddSingleton<IWSMessageConverter, LoginMessageConverter>();
            services.AddSingleton<IWSMessageConverter, ChargeMessageConverter>();
            services.AddSingleton<IWSMessageHander, LoginMessageHandler>();
            services.AddSingleton<IWSMessageHander, ChargeMessageHandler>();
            services.AddSingleton<IHostedService, ShopWebSocketHandler>();
            services.AddSingleton<PluginWebSocketMessageHandler>();
            services.AddSingleton<IHostedService>(p => p.GetRequiredService<PluginWebSocketMessageHandler>());
            services.AddSingleton<IBridgeProvider>(p => p.GetRequiredService<PluginWebSocketMessageHandler>());
        }
    }

    class LoginServiceDouble : ILoginService
    {
        public bool IsReady => true;
        public event EventHandler Ready { add { } remove { } }
        public IEnumerable<Country> Countries => null;
        public string AccessToken { get; set; }
        public void UserLogin(string token) => throw new NotSupportedException();
        public void UserLogout() => throw new NotSupportedException();
        public IEnumerable<Country> RequestCountries() => throw new NotSupportedException();
        public string RequestSession() => throw new NotSupportedException();
        public object RequestImageCode(string session) => throw new NotSupportedException();
        public string RequestMessageCode(string session, string phoneNumber, string imageCode) => throw new NotSupportedException();
        public string RequestToken(string phoneNmuber, string messageCode) => throw new NotSupportedException();
        public UserResult RequestUser(string accessToken) => throw new NotSupportedException();
        public bool RefreshToken(string refreshToken, out string new_token) => throw new NotSupportedException();
    }

    /// <summary>
    /// The program's host (AppHost.CreateHost: Kestrel on 127.0.0.1, [Inject] scan of this
    /// assembly, WebSocket routes) started on a free port.
    /// </summary>
    sealed class TestHost : IDisposable
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        private readonly EnvScope websocket = new EnvScope("__ENABLED_WEBSOCKET__", "TRUE");

        public TestHost()
        {
            this.Port = FreePort.GetAvailablePort();
            var app = new AppHost<TestStartup>(new AppHostConfigure(), new StartupController(), new string[0], new[] { "torsavia.Tests" }, this.Port);
            try
            {
                this.Host = app.CreateHost(new string[0], new NullLogs());
                this.Host.Start();
            }
            catch
            {
                this.Host?.Dispose();
                this.websocket.Dispose();
                throw;
            }
        }

        public int Port { get; }

        public IHost Host { get; }

        public T Get<T>()
        {
            return this.Host.Services.GetRequiredService<T>();
        }

        public Task<T> Next<T>() where T : class
        {
            var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            this.Get<IMessageBus>().Subscre<T>(p => result.TrySetResult(p));
            return result.Task.WaitAsync(Timeout);
        }

        public async Task<ClientWebSocket> Connect(string path)
        {
            var socket = new ClientWebSocket();
            using (var cancel = new CancellationTokenSource(Timeout))
            {
                await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{this.Port}{path}"), cancel.Token);
            }
            return socket;
        }

        public void Dispose()
        {
            using (var cancel = new CancellationTokenSource(Timeout))
            {
                this.Host.StopAsync(cancel.Token).GetAwaiter().GetResult();
            }
            this.Host.Dispose();
            this.websocket.Dispose();
        }
    }

    static class Socket
    {
        public static Task Send(this ClientWebSocket socket, string json)
        {
            return socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        /// <summary>
        /// Reads text messages until one has the given value under the given key.
        /// </summary>
        public static async Task<JObject> ReceiveUntil(this ClientWebSocket socket, string key, string value)
        {
            var buffer = new byte[8192];
            using (var cancel = new CancellationTokenSource(TestHost.Timeout))
            {
                while (true)
                {
                    var text = new StringBuilder();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel.Token);
                        text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    }
                    while (!result.EndOfMessage);
                    var message = JObject.Parse(text.ToString());
                    if (message.Value<string>(key) == value)
                    {
                        return message;
                    }
                }
            }
        }
    }
}
