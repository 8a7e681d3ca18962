using System.Windows;
using Calabash.Common;
using Calabash.UI.Common;

namespace Calabash.UI
{
    /// <summary>
    /// Builds a window from a module's view and gives it the view model registered under a key.
    /// The window is not shown: callers set its properties first, then call Show or ShowDialog.
    /// </summary>
    public static class UIHelper
    {
        public static Window CreateWindow(this ICalabashModule module, string resourceName, string viewModelKey)
        {
            var window = (Window)module.CreateUIElement(resourceName);
            var serviceProvider = ((ICalabashApplication)Application.Current).ServiceProvider;
            var viewModel = serviceProvider.GetService<IViewModelFactory>().Create(viewModelKey);
            window.DataContext = viewModel;
            if (viewModel is IWindowViewModel windowViewModel)
            {
                windowViewModel.OwnerWindow = window;
            }
            return window;
        }
    }
}
