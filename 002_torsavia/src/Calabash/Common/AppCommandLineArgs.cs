using System;
using System.Collections.Generic;

namespace Calabash.Common
{
    /// <summary>
    /// Parses "--key=value" arguments. An argument without '=' is a key with an empty value; a
    /// later argument with the same key wins.
    /// </summary>
    internal class AppCommandLineArgs : IAppCommandLineArgs
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public AppCommandLineArgs(string[] args)
        {
            foreach (var arg in args ?? Array.Empty<string>())
            {
                var index = arg.IndexOf('=');
                if (index < 0)
                {
                    this.values[arg] = string.Empty;
                }
                else
                {
                    this.values[arg.Substring(0, index)] = arg.Substring(index + 1);
                }
            }
        }

        public bool TryGetValue(string key, out string value)
        {
            return this.values.TryGetValue(key, out value);
        }
    }
}
