/*
 * A consumer lists the routed command names it serves. Its Executed and CanExecute methods match
 * WPF's ExecutedRoutedEventHandler and CanExecuteRoutedEventHandler, so they can back a
 * CommandBinding.
 */
using System.Windows.Input;
using System.Collections.Generic;

namespace Calabash.UI.Common
{

    /// <summary>
    /// 命令消费着
    /// </summary>
    public interface ICommandConsumer
    {
        IEnumerable<string> CommandNames { get; }
        void Executed(object sender, ExecutedRoutedEventArgs e);
        void CanExecute(object sender, CanExecuteRoutedEventArgs e);
    }
}
