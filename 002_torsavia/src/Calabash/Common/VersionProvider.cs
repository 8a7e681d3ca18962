using System;
using System.Reflection;

namespace Calabash.Common
{
    /// <summary>
    /// Reads the file versions: the host's from the entry assembly, the core's from the assembly
    /// named in the constructor.
    /// </summary>
    public class VersionProvider : IVersionProvider
    {
        public VersionProvider(string assemblyName)
        {
            this.HostFileVersion = GetFileVersion(Assembly.GetEntryAssembly());
            this.CoreFileVersion = GetFileVersion(Assembly.Load(new AssemblyName(assemblyName)));
        }

        public Version HostFileVersion { get; }

        public Version CoreFileVersion { get; }

        private static Version GetFileVersion(Assembly assembly)
        {
            var file_version = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>();
            if (file_version != null && Version.TryParse(file_version.Version, out var version))
            {
                return version;
            }
            return assembly.GetName().Version;
        }
    }
}
