using Calabash.UI.Common;

namespace torsavia.Abstract
{
    /// <summary>
    /// View model for the payment success notice; it only closes and drags.
    /// </summary>
    public interface ISuccessWindow : IWindowViewModel
    {
    }
}
