/*
 * A named unit with a StartupOrder number, started by Startup and stopped by ShutDown, whose
 * events report startup errors and startup messages.
 */
using System;

namespace Calabash.Common
{
    public interface IComponent
    {
        string Name { get; }
        int StartupOrder { get; }

        void Startup();
        void ShutDown();

        event EventHandler<Exception> OnStartupError;
        event EventHandler<string> OnStartupMessage;
    }
}
