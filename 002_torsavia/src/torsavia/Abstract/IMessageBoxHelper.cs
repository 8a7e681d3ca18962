/*
 * Shows a message or a question over an owner window and returns the WPF MessageBoxResult; a
 * WinForms screen can be passed to choose where the box is placed.
 */
using System.Windows;

namespace torsavia.Abstract
{
    public interface IMessageBoxHelper
    {

        MessageBoxResult ShowMessage(Window owner, string content, string title = "提示", System.Windows.Forms.Screen screen = null);
        MessageBoxResult ShowQuestion(Window owner, string content, string title = "提示", System.Windows.Forms.Screen screen = null);
    }


}
