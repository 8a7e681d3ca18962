// Stand-in for the danmu server updater, a separate program that is not part of this repository.
// DanmuServerUpdate embeds this build as danmu-server-update.exe, writes it beside itself and starts
// it. The stand-in reads the launcher's --key=value arguments, prints them, sets the named event
// given by --ready-eventname (the launcher waits for it) and exits. It updates nothing.
using System;
using System.Collections.Generic;
using System.Threading;

namespace DanmuServerUpdateStub
{
    class Program
    {
        static int Main(string[] args)
        {
            var arguments = new Dictionary<string, string>();
            foreach (var arg in args)
            {
                var parts = arg.Split('=', 2);
                if (parts.Length == 2)
                {
                    arguments[parts[0]] = parts[1];
                }
                Console.WriteLine(arg);
            }

            if (!arguments.TryGetValue("--ready-eventname", out var eventName))
            {
                Console.Error.WriteLine("--ready-eventname is missing");
                return 1;
            }

            using (var readyEvent = EventWaitHandle.OpenExisting(eventName))
            {
                readyEvent.Set();
            }
            return 0;
        }
    }
}
