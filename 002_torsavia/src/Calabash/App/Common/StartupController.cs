using System;
using System.Diagnostics;
using Calabash.Common;

namespace Calabash.App.Common
{
    /// <summary>
    /// Reports the start-up to the console and the trace listeners. Abort reports why the start
    /// failed; the caller then ends the start.
    /// </summary>
    public class StartupController : IStartupController
    {
        public StartupController()
        {
        }

        public void Message(string msg)
        {
            this.Write($"startup: {msg}");
        }

        public void Process(int value)
        {
            this.Write($"startup progress: {value}");
        }

        public void Abort(string error_msg, string title)
        {
            this.Write($"startup aborted: {title} {error_msg}");
        }

        private void Write(string text)
        {
            Console.WriteLine(text);
            Trace.WriteLine(text);
        }
    }
}
