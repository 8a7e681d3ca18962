using System;

namespace Calabash.Common.Messages
{
    /// <summary>
    /// Published by the application when it starts, before the components are initialized.
    /// </summary>
    public class AppStarting
    {
        public AppStarting()
        {
        }
    }

    /// <summary>
    /// Published by the component manager once every component has started.
    /// </summary>
    public class ComponetInitializeCompleted
    {
        public ComponetInitializeCompleted()
        {
        }
    }

    /// <summary>
    /// Published by the component manager when a component fails to start; no later component is
    /// started.
    /// </summary>
    public class ComponetInitializeError
    {
        public ComponetInitializeError(string componentName, Exception error)
        {
            this.ComponentName = componentName;
            this.Error = error;
        }

        public string ComponentName { get; }

        public Exception Error { get; }
    }
}
