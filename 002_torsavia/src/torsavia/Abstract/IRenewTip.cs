/*
 * Window view model with icon and content text that raises OnRenew.
 */
using System;
using Calabash.UI.Common;

namespace torsavia.Abstract
{
    public interface IRenewTip : IWindowViewModel
    {
        string Icon { get; set; }
        string Content { get; set; }

        event EventHandler OnRenew;
    }
}
