/*
 * Serves as the main module, resource dictionary provider and UI element factory by forwarding
 * every call to one private ManifestResourceApplicationModule subclass. That subclass is built in
 * the constructor over this assembly with the module id "main" and the strings "resource",
 * "styles" and "view". Resources and CreateUIElement go through interface-typed fields that point
 * at that same instance, and GetStream calls the instance directly. Id and Name both return
 * "main".
 */
using torsavia.Abstract;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Markup;

using Calabash.Common;
using Calabash.UI.Common;
using Calabash.UI;
using System.Reflection;
using System.IO;

namespace torsavia.UI
{
    [Inject(LifetimeType.Singleton)]
    internal class MainModule : ICalabashModule, IResourceDictionaryProvider, IUIElementFactory
    {
        ///<inheritdoc/>
        public IEnumerable<ResourceDictionary> Resources => this.resourceDictionaryProvider.Resources;

        private class Internal_ManifestResourceApplicationModule
            : ManifestResourceApplicationModule, IResourceDictionaryProvider, IUIElementFactory
        {
            internal Internal_ManifestResourceApplicationModule(
                ILoggerProvider loggerProvider,
                string moduleId)
                : base(
                    typeof(MainModule).Assembly,
                    moduleId,
                    "resource", "styles", "view")
            {            
            }
        }

        /// <summary>
        /// Supplies both Id and Name, and is passed as the module id of the inner module.
        /// </summary>
        internal const string moduleId = "main";

        private readonly Internal_ManifestResourceApplicationModule instance;
        private readonly IResourceDictionaryProvider resourceDictionaryProvider;
        private readonly IUIElementFactory ui_elementFactory;

        public MainModule(ILoggerProvider loggerProvider)
        {
            // A single inner instance backs both interface fields, so dictionaries and elements
            // come from the same assembly-backed module.
            this.instance = new Internal_ManifestResourceApplicationModule(loggerProvider, moduleId);
            resourceDictionaryProvider = this.instance;
            ui_elementFactory = this.instance;
        }

        ///<inheritdoc/>
        public string Id => moduleId;

        ///<inheritdoc/>
        public string Name => moduleId;

        ///<inheritdoc/>
        public FrameworkElement CreateUIElement(string resourceName) => this.ui_elementFactory.CreateUIElement(resourceName);

        ///<inheritdoc/>
        public Stream GetStream(string resourceName) => this.instance.GetStream(resourceName);
    }
}
