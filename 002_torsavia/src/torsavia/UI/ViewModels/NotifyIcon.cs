/*
 * View model behind the tray icon. Its single command brings the application's main window back by
 * showing and activating it, and does nothing when there is no main window.
 */
using Calabash.Common;
using Calabash.UI;
using torsavia.Abstract;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace torsavia.UI.ViewModels
{
    [Calabash.Common.Inject(Calabash.Common.LifetimeType.InstancePerDependency, typeof(Calabash.UI.Common.IViewModel), niceName: "torsavia.notifyicon")]
    public class NotifyIcon : Calabash.UI.ViewModel, Abstract.INotifyIcon
    {
        private readonly ICalabashApplication application;
        public NotifyIcon(ICalabashApplication application)
        {
            this.application = application;
            this.ShowMainWindow = new CalabashCommand(this.OnShowMainWindow);
        }

        private void OnShowMainWindow(object obj)
        {
            // Errors from showing or activating are swallowed, so the tray command never throws.
            try
            {
                var mainWindow = Application.Current.MainWindow;
                if (mainWindow != null)
                {
                    mainWindow.Show();
                    mainWindow.Activate();
                }
            }
            catch { }
        }

        [Obfuscation(Exclude = true)]
        public ICommand ShowMainWindow { get;  }        
    }
}
