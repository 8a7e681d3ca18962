/*
 * Three small factory contracts: a source of WPF ResourceDictionary instances, one that creates a
 * FrameworkElement from a resource name, and one that creates a view model from a key.
 */
using System.Collections.Generic;
using System.Windows;

namespace Calabash.UI.Common
{
    /// <summary>
    /// 再window_xxx.xaml中的设置
    /// </summary>
    public interface IResourceDictionaryProvider
    {
        IEnumerable<ResourceDictionary> Resources { get; }
    }

    public interface IUIElementFactory
    {
        FrameworkElement CreateUIElement(string resourceName);
    }

    public interface IViewModelFactory
    {
        IViewModel Create(string key);
    }


}
