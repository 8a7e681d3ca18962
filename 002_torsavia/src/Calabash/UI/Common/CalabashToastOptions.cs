namespace Calabash.UI.Common
{
    /// <summary>
    /// Options handed to ICalabashToastHelper.ShowToast; callers may pass null for the defaults.
    /// </summary>
    public class CalabashToastOptions
    {
    }
}
