/*
 * Shows a toast message, optionally over a given owner window; when no options are passed, null
 * reaches the implementation.
 */
using System.Windows;

namespace Calabash.UI.Common
{
    public interface ICalabashToastHelper
    {
        void ShowToast(string msg, CalabashToastOptions options = null);

        void ShowToast(Window owner, string msg, CalabashToastOptions options = null);
    }
}
