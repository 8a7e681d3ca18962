/*
 * Exposes the resource dictionaries embedded in this assembly by delegating to a private
 * ManifestResourceDictionariesProvider subclass. That subclass is built once in the constructor
 * from the assembly and the strings "resource" and "styles". Resources forwards each read to the
 * inner provider, so App's AddResourceDictionary merges whatever it returns.
 */
using torsavia.Abstract;
using System.Collections.Generic;
using System.Windows;
using Calabash.Common;
using Calabash.UI.Common;
using Calabash.UI;
using System.Reflection;

namespace torsavia.UI
{
    [Inject(LifetimeType.Singleton)]
    internal class GlobalResourceDictionariesProvider : IResourceDictionaryProvider
    {
        /// <summary>
        /// Adds nothing to the base class beyond fixing its constructor arguments to this assembly.
        /// </summary>
        private class Internal_ManifestResourceDictionariesProvider : ManifestResourceDictionariesProvider,
            IResourceDictionaryProvider
        {
            internal Internal_ManifestResourceDictionariesProvider()
                : base(
                    new[] { typeof(GlobalResourceDictionariesProvider).Assembly },
                    "resource",
                    "styles")
            {

            }
        }

        private readonly IResourceDictionaryProvider internal_provider;

        ///<inheritdoc/>
        public IEnumerable<ResourceDictionary> Resources => this.internal_provider.Resources;

        public GlobalResourceDictionariesProvider()
        {
            this.internal_provider = new Internal_ManifestResourceDictionariesProvider();
        }
    }
}
