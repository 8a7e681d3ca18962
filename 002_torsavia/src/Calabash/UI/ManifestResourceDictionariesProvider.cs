using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;
using System.Xml;
using Calabash.UI.Common;

namespace Calabash.UI
{
    /// <summary>
    /// Loads the ResourceDictionaries embedded as loose XAML in the given folders of the given
    /// assemblies. A resource is found by its folder and file name, ignoring case and whatever
    /// prefix the build put before them in the manifest name
    /// (e.g. "torsavia.src.torsavia.UI.styles.controls.xaml" is file "controls.xaml" of "styles").
    /// </summary>
    public class ManifestResourceDictionariesProvider : IResourceDictionaryProvider
    {
        private readonly Assembly[] assemblies;
        private readonly string[] folders;

        public ManifestResourceDictionariesProvider(Assembly[] assemblies, params string[] folders)
        {
            this.assemblies = assemblies;
            this.folders = folders;
        }

        ///<inheritdoc/>
        public IEnumerable<ResourceDictionary> Resources
        {
            get
            {
                var dictionaries = new List<ResourceDictionary>();
                foreach (var assembly in this.assemblies)
                {
                    dictionaries.AddRange(LoadDictionaries(assembly, this.folders));
                }
                return dictionaries;
            }
        }

        /// <summary>
        /// Only resources whose root element is a ResourceDictionary are loaded, so a folder may
        /// also hold windows and other elements.
        /// </summary>
        internal static IEnumerable<ResourceDictionary> LoadDictionaries(Assembly assembly, string[] folders)
        {
            var dictionaries = new List<ResourceDictionary>();
            foreach (var folder in folders)
            {
                foreach (var name in FindResourceNames(assembly, folder))
                {
                    if (IsResourceDictionary(assembly, name))
                    {
                        using (var stream = assembly.GetManifestResourceStream(name))
                        {
                            dictionaries.Add((ResourceDictionary)XamlReader.Load(stream));
                        }
                    }
                }
            }
            return dictionaries;
        }

        /// <summary>
        /// The ".xaml" resources directly in the folder, in name order.
        /// </summary>
        internal static IEnumerable<string> FindResourceNames(Assembly assembly, string folder)
        {
            var segment = "." + folder + ".";
            return assembly.GetManifestResourceNames()
                .Where(name => name.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
                .Where(name =>
                {
                    var index = name.LastIndexOf(segment, StringComparison.OrdinalIgnoreCase);
                    return index >= 0 && name.IndexOf('.', index + segment.Length) == name.Length - ".xaml".Length;
                })
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// The manifest name of the file in the first folder that holds it, or null.
        /// </summary>
        internal static string FindResourceName(Assembly assembly, string[] folders, string fileName)
        {
            var names = assembly.GetManifestResourceNames();
            foreach (var folder in folders)
            {
                var suffix = "." + folder + "." + fileName;
                var name = names.FirstOrDefault(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
                if (name != null)
                {
                    return name;
                }
            }
            return null;
        }

        private static bool IsResourceDictionary(Assembly assembly, string name)
        {
            using (var stream = assembly.GetManifestResourceStream(name))
            using (var reader = XmlReader.Create(stream))
            {
                reader.MoveToContent();
                return reader.LocalName == nameof(ResourceDictionary);
            }
        }
    }
}
