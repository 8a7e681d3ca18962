/*
 * Checks that the DanmuServerUpdate assembly carries an embedded executable, that MessageBus runs
 * handlers in ascending priority number past a throwing handler and removes a method-group
 * subscription, and that ComponentManager reports completion with no components but stops at the
 * first failing one. Component is a double whose Startup runs an optional action and then sets
 * Started, so a throwing action leaves Started false.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Calabash.Common;
using Calabash.Common.Messages;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace torsavia.Tests
{
    class Ping { }

    class Component : IComponent
    {
        private readonly Action startup;

        public Component(string name, int order, Action startup = null)
        {
            this.Name = name;
            this.StartupOrder = order;
            this.startup = startup;
        }

        public string Name { get; }
        public int StartupOrder { get; }
        public bool Started { get; private set; }
        /// <summary>
        /// Both events ignore subscribers, so the manager can attach handlers without keeping
        /// references.
        /// </summary>
        public event EventHandler<Exception> OnStartupError { add { } remove { } }
        public event EventHandler<string> OnStartupMessage { add { } remove { } }

        public void Startup()
        {
            this.startup?.Invoke();
            this.Started = true;
        }

        public void ShutDown()
        {
        }
    }

    public class CoreTests
    {
        private readonly List<string> calls = new List<string>();

        [Fact]
        public void LauncherCarriesTheUpdaterExecutable()
        {
            var launcher = Assembly.Load("DanmuServerUpdate");
            // Exactly one resource name must end with the executable name; its first two bytes
            // must be the 'M','Z' header every Windows executable starts with.
            var name = Assert.Single(launcher.GetManifestResourceNames(), p => p.EndsWith("danmu-server-update.exe"));
            using (var stream = launcher.GetManifestResourceStream(name))
            {
                Assert.Equal('M', stream.ReadByte());
                Assert.Equal('Z', stream.ReadByte());
            }
        }

        private void OnPing(Ping ping)
        {
            this.calls.Add("method");
        }

        [Fact]
        public void BusRunsHandlersInAscendingOrderPastAFailingOneAndDesubscribesAMethodGroup()
        {
            var bus = new MessageBus(new NullLogs());
            // Priorities 20, 10, 5 and 1 must run as 1, 10, 20: lower numbers first, and the
            // throwing handler at 5 must not stop the ones after it.
            bus.Subscre<Ping>(p => this.calls.Add("late"), 20);
            bus.Subscre<Ping>(this.OnPing, 10);
            bus.Subscre<Ping>(p => throw new InvalidOperationException("handler fault"), 5);
            bus.Subscre<Ping>(p => this.calls.Add("early"), 1);
            bus.Publish(new Ping());
            Assert.Equal(new[] { "early", "method", "late" }, this.calls);

            this.calls.Clear();
            // A fresh delegate made from the same method group must still match the subscribed one
            // for removal to work.
            bus.Desubscre<Ping>(this.OnPing);
            bus.Publish(new Ping());
            Assert.Equal(new[] { "early", "late" }, this.calls);
        }

        [Fact]
        public void ComponentManagerCompletesWithoutComponentsAndStopsAtTheFirstFailure()
        {
            var logger_provider = new NullLogs();
            var bus = new MessageBus(logger_provider);
            var published = new List<object>();
            // Both message types go into one list, so Assert.Single also proves the other type was
            // not published.
            bus.Subscre<ComponetInitializeCompleted>(published.Add);
            bus.Subscre<ComponetInitializeError>(published.Add);

            var progress = 0;
            var empty = new ComponentManager(new ServiceCollection().BuildServiceProvider(), bus, logger_provider);
            empty.OnProgress += (total, completed) => progress++;
            empty.Initialize();
            Assert.IsType<ComponetInitializeCompleted>(Assert.Single(published));
            Assert.Equal(0, progress);

            published.Clear();
            var later = new Component("later", 3);
            // Registered as 3, 2, 1 so the manager must sort by StartupOrder: "first" runs,
            // "failing" throws, and "later" must never start.
            var services = new ServiceCollection()
                .AddSingleton<IComponent>(later)
                .AddSingleton<IComponent>(new Component("failing", 2, () => throw new InvalidOperationException("start fault")))
                .AddSingleton<IComponent>(new Component("first", 1))
                .BuildServiceProvider();
            new ComponentManager(services, bus, logger_provider).Initialize();
            Assert.Equal("failing", Assert.IsType<ComponetInitializeError>(Assert.Single(published)).ComponentName);
            Assert.False(later.Started);
        }
    }
}
