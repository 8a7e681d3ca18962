/*
 * Icon choices for a toast, from none to a busy indicator.
 */
namespace Calabash.UI.Common
{
    public enum ToastIcons
    {
        None,
        Information,
        Error,
        Warning,
        Busy
    }
}
