/*
 * Initialize resolves every IComponent from the container and starts each in turn. While a
 * component starts, its start-up messages are relayed to OnMessage, and the component is recorded
 * only once it succeeds. The host calls ShutDown after the application returns, and ShutDown
 * touches only the recorded components. A component counts as failed whether Startup throws or it
 * raises OnStartupError. The failing component is not recorded, so it is never shut down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calabash.Common.Messages;
using Microsoft.Extensions.DependencyInjection;

namespace Calabash.Common
{
    /// <summary>
    /// Starts the registered components one by one in ascending StartupOrder, reporting progress
    /// after each. The first failure is published as ComponetInitializeError and stops the start;
    /// otherwise ComponetInitializeCompleted is published at the end. ShutDown stops the started
    /// components in reverse order.
    /// </summary>
    internal class ComponentManager : IComponentManger
    {
        private readonly IServiceProvider serviceProvider;
        private readonly IMessageBus messageBus;
        private readonly ILogger logger;
        /// <summary>
        /// Holds the components whose Startup ended without error, in start order. ShutDown walks
        /// this list backwards and then empties it, so a second ShutDown does nothing.
        /// </summary>
        private readonly List<IComponent> started = new List<IComponent>();

        public event IComponentManger.ProgressChangeHandler OnProgress;
        public event IComponentManger.StartupMessageHandler OnMessage;

        public ComponentManager(IServiceProvider serviceProvider, IMessageBus messageBus, ILoggerProvider loggerProvider)
        {
            this.serviceProvider = serviceProvider;
            this.messageBus = messageBus;
            this.logger = loggerProvider.GetLogger("ComponentManager");
        }

        public void Initialize()
        {
            // OrderBy is a stable sort, so components with the same StartupOrder start in the
            // order the container returns them.
            var components = this.serviceProvider.GetServices<IComponent>().OrderBy(p => p.StartupOrder).ToList();
            var total = components.Count;
            var completed = 0;
            foreach (var component in components)
            {
                Exception error = null;
                // New handlers are made for each component, so an error it raises during its own
                // Startup is captured for that component alone. They are detached in finally, so
                // later events from the component no longer reach this manager.
                EventHandler<Exception> on_error = (sender, err) => error = err;
                EventHandler<string> on_message = (sender, message) => this.OnMessage?.Invoke(message);
                component.OnStartupError += on_error;
                component.OnStartupMessage += on_message;
                this.logger.Info($"component {component.Name} starting");
                try
                {
                    component.Startup();
                }
                catch (Exception err)
                {
                    error = err;
                }
                finally
                {
                    component.OnStartupError -= on_error;
                    component.OnStartupMessage -= on_message;
                }
                // The start fails even if Startup returned normally after raising OnStartupError.
                // If errors come more than once, the last one raised or the thrown exception is
                // the one reported.
                if (error != null)
                {
                    this.logger.Error($"component {component.Name} failed: {error}");
                    this.messageBus.Publish(new ComponetInitializeError(component.Name, error));
                    return;
                }
                this.started.Add(component);
                completed++;
                // Reports (total, completed); for example, three components give (3, 1), (3, 2),
                // (3, 3). Nothing is reported for a failing component.
                this.OnProgress?.Invoke(total, completed);
            }
            this.messageBus.Publish(new ComponetInitializeCompleted());
        }

        public void ShutDown()
        {
            // Runs in reverse: components started as A, B, C are shut down as C, B, A. A ShutDown
            // that throws is logged, and the rest still run.
            for (var i = this.started.Count - 1; i >= 0; i--)
            {
                try
                {
                    this.started[i].ShutDown();
                }
                catch (Exception err)
                {
                    this.logger.Error($"component {this.started[i].Name} shut down failed: {err}");
                }
            }
            this.started.Clear();
        }
    }
}
