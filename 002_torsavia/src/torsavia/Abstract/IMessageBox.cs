/*
 * Message box view model with content, a title and an integer display mode.
 */
using Calabash.UI.Common;

namespace torsavia.Abstract
{
    public interface IMessageBox : IWindowViewModel
    {
        string Content { get; set; }
        string Title { get; set; }

        int Mode { get; set; }
    }
}
