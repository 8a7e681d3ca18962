/*
 * A module with an Id and a Name that supplies resource dictionaries and creates UI elements by
 * resource name.
 */
using System.Windows;

namespace Calabash.UI.Common
{
    /// <summary>
    /// 模块，包括资源和元素的定义
    /// </summary>
    public interface ICalabashModule : IResourceDictionaryProvider, IUIElementFactory
    {
        string Id { get; }
        string Name { get; }
    }
}
