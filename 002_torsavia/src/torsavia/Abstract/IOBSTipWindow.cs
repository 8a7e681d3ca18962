/*
 * Window view model with editable tip content plus QQ group text and link.
 */
using Calabash.UI.Common;

namespace torsavia.Abstract
{
    public interface IOBSTipWindow : IWindowViewModel
    {
        string Content { get; set; }
        string QQGroup { get; set; }
        string QQLink { get; set; }
    }
}
