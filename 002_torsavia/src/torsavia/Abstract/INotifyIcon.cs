/*
 * Exposes one ICommand, ShowMainWindow, for a notify-icon view to bind.
 */
using System.Windows.Input;

namespace torsavia.Abstract
{
    public interface INotifyIcon
    {
        ICommand ShowMainWindow { get; }
    }
}
