/*
 * Regist turns a command name into a RoutedUICommand for callers to bind.
 */
using System.Windows.Input;
namespace Calabash.UI.Common
{
    /// <summary>
    /// 指令通道，需要返回该指令对象
    /// </summary>
    public interface ICommandPipeLine
    {
        RoutedUICommand Regist(string name);
    }
}
