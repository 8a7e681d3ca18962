/*
 * Starts the real host through TestHost to check that [Inject] registrations resolve and that the
 * /shop and /plugin WebSocket routes drive the login, charge and plugin-bridge flows. The shop
 * tests send JSON commands, wait for the message bus event or the pushed reply, and check its
 * fields. Each test owns its host, and each socket is disposed before the host stops.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;
using Newtonsoft.Json.Linq;
using torsavia.Abstract;
using torsavia.Common;
using Xunit;

namespace torsavia.Tests
{
    interface ISampleFirst { }

    interface ISampleSecond { }

    interface ISamplePart { }

    /// <summary>
    /// No service type is given, so the assertions require registration under the class and each
    /// interface it implements, all resolving to one singleton instance.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    class SampleService : ISampleFirst, ISampleSecond { }

    /// <summary>
    /// Two classes under one interface must both appear when the enumerable is resolved.
    /// </summary>
    [Inject(LifetimeType.Singleton, typeof(ISamplePart))]
    class SamplePartOne : ISamplePart { }

    [Inject(LifetimeType.Singleton, typeof(ISamplePart))]
    class SamplePartTwo : ISamplePart { }

    /// <summary>
    /// Keyed by "tests.sample"; InstancePerDependency makes every resolution a new object, which
    /// the NotSame check below relies on.
    /// </summary>
    [Inject(LifetimeType.InstancePerDependency, typeof(IViewModel), "tests.sample")]
    class SampleViewModel : ViewModel { }

    public class HostTests
    {
        [Fact]
        public void InjectClassesOfTheScannedAssemblyResolve()
        {
            using (var host = new TestHost())
            {
                var service = host.Get<SampleService>();
                Assert.Same(service, host.Get<ISampleFirst>());
                Assert.Same(service, host.Get<ISampleSecond>());

                var parts = host.Get<IEnumerable<ISamplePart>>().Select(p => p.GetType()).ToList();
                Assert.Equal(2, parts.Count);
                Assert.Contains(typeof(SamplePartOne), parts);
                Assert.Contains(typeof(SamplePartTwo), parts);

                var view_model = host.Get<IViewModelFactory>().Create("tests.sample");
                Assert.IsType<SampleViewModel>(view_model);
                // The same key must work through the provider directly, not only through the
                // view-model factory.
                var again = host.Get<ICalabashServiceProvider>().GetService<IViewModel>("tests.sample");
                Assert.IsType<SampleViewModel>(again);
                Assert.NotSame(view_model, again);
            }
        }

        [Fact]
        public async Task ShopLoginRequestAndLoginLogoutReachThePlugin()
        {
            using (var host = new TestHost())
            using (var client = await host.Connect("/shop"))
            {
                const string request = "{\"command\":\"plugin_login_request\",\"data\":{\"pluginId\":\"p1\"}}";
                // Subscribed before sending, so the published window message cannot arrive before
                // anyone listens.
                var login_window = host.Next<CreateLoginWindow>();
                // With no access token yet, this request must open the login window instead of
                // answering.
                await client.Send(request);
                await login_window;

                ((LoginServiceDouble)host.Get<ILoginService>()).AccessToken = "token-1";
                Assert.True(host.Get<IUserConfig>().UpdateUser(new UserResult { Id = "u1", NickName = "nick", Phone = "+86 13812345678" }));
                // The identical request, now with a token and a stored user, must be answered with
                // the user's id.
                await client.Send(request);
                // Other pushed messages are skipped until the matching command arrives.
                var answer = await client.ReceiveUntil("command", "plugin_login_response");
                Assert.Equal("u1", answer["data"].Value<string>("userId"));

                // A login published on the bus, not requested by the client, must be pushed to the
                // connected socket with the token.
                host.Get<IMessageBus>().Publish(new UserLoginSuccess("token-1"));
                var login = await client.ReceiveUntil("command", "plugin_login_response");
                Assert.Equal("token-1", login["data"].Value<string>("accessToken"));

                host.Get<IMessageBus>().Publish(new UserLogoutSuccess());
                var logout = await client.ReceiveUntil("command", "plugin_logout_response");
                // Logout is pushed for every plugin, marked by the pluginId "all".
                Assert.Equal("all", logout["data"].Value<string>("pluginId"));
            }
        }

        [Fact]
        public async Task ShopChargeRequestOpensTheChargeWindowAndPaymentIsPushed()
        {
            using (var host = new TestHost())
            using (var client = await host.Connect("/shop"))
            {
                host.Get<IUserConfig>().UpdateUser(new UserResult { Id = "u1", NickName = "nick", Phone = "+86 13812345678" });
                var charge_window = host.Next<CreateChargeWindow>();
                await client.Send("{\"command\":\"plugin_charge_request\",\"data\":{\"pluginId\":\"p1\",\"functionId\":\"f1\"}}");
                var window = await charge_window;
                Assert.Equal("p1", window.PluginId);
                Assert.Equal("f1", window.FunctionId);

                // The payment event must be matched to the waiting plugin and function and pushed
                // as a successful charge.
                host.Get<IMessageBus>().Publish(new OrderPaySuccess("p1", "f1"));
                var paid = await client.ReceiveUntil("command", "plugin_charge_response");
                Assert.True(paid["data"].Value<bool>("chargeResult"));
            }
        }

        [Fact]
        public async Task PluginBridgeRelaysConsoleToSource()
        {
            using (var host = new TestHost())
            using (var console = await host.Connect("/plugin"))
            using (var source = await host.Connect("/plugin"))
            {
                // Each registration waits for its "who" reply so the bridge knows the console
                // before the source joins under the same plugin_id.
                await console.Send("{\"cmd\":\"regist\",\"role\":\"plugin_console\",\"plugin_id\":\"p1\"}");
                await console.ReceiveUntil("cmd", "who");
                await source.Send("{\"cmd\":\"regist\",\"role\":\"plugin_source\",\"plugin_id\":\"p1\",\"source_id\":\"s1\"}");
                await source.ReceiveUntil("cmd", "who");

                // A command from the console must reach the source unchanged.
                await console.Send("{\"cmd\":\"set_text\",\"data\":\"hello\"}");
                var relayed = await source.ReceiveUntil("cmd", "set_text");
                Assert.Equal("hello", relayed.Value<string>("data"));
            }
        }
    }
}
