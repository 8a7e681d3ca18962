/*
 * Window view model holding an order URL and a flag for AliPay or not.
 */
using Calabash.UI.Common;

namespace torsavia.Abstract
{
    public interface IPayWindow : IWindowViewModel
    {
        string OrderUrl { get; set; }
        bool IsAliPay { get; set; }
    }
}
