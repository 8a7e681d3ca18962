using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;
using Calabash.UI.Common;

namespace Calabash.UI
{
    /// <summary>
    /// A module whose dictionaries and elements are loose XAML embedded in one assembly, in the
    /// given folders. Elements are asked for by file name ("main.xaml"), found in the first folder
    /// that holds them, ignoring case and the manifest name's prefix.
    /// </summary>
    public class ManifestResourceApplicationModule : IResourceDictionaryProvider, IUIElementFactory
    {
        private readonly Assembly assembly;
        private readonly string moduleId;
        private readonly string[] folders;

        public ManifestResourceApplicationModule(Assembly assembly, string moduleId, params string[] folders)
        {
            this.assembly = assembly;
            this.moduleId = moduleId;
            this.folders = folders;
        }

        ///<inheritdoc/>
        public IEnumerable<ResourceDictionary> Resources => ManifestResourceDictionariesProvider.LoadDictionaries(this.assembly, this.folders);

        ///<inheritdoc/>
        public FrameworkElement CreateUIElement(string resourceName)
        {
            using (var stream = this.GetStream(resourceName))
            {
                return (FrameworkElement)XamlReader.Load(stream);
            }
        }

        /// <summary>
        /// Opens the embedded resource; throws when no folder of the module holds it.
        /// </summary>
        public Stream GetStream(string resourceName)
        {
            var name = ManifestResourceDictionariesProvider.FindResourceName(this.assembly, this.folders, resourceName);
            if (name == null)
            {
                throw new FileNotFoundException($"Resource '{resourceName}' not found in module '{this.moduleId}'.");
            }
            return this.assembly.GetManifestResourceStream(name);
        }
    }
}
