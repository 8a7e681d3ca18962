/*
 * Shows modal message and question dialogs built from a XAML window loaded through the module, and
 * maps the outcome to a WPF MessageBoxResult. ShowMessage and ShowQuestion both go through Show,
 * passing mode 0 or 1. Show fills the dialog's view model when its DataContext implements
 * IMessageBox, chooses where the window appears, and blocks on ShowDialog. Any exception while
 * creating or showing the window is written to the console and returned as false, so ShowQuestion
 * reports Cancel.
 */
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;
using torsavia.Abstract;
using System;
using System.Windows;
using System.Windows.Forms;

namespace torsavia.Service
{
    [Inject(LifetimeType.Singleton)]
    public class MessageBoxHelper : IMessageBoxHelper
    {
        private readonly ICalabashModule module;
        private readonly IAppHelper appHelper;

        public MessageBoxHelper(ICalabashModule calabashModule, IAppHelper appHelper)
        {
            module = calabashModule;
            this.appHelper = appHelper;
        }

        /// <summary>
        /// Whatever the user does, the result of Show is discarded and None is returned.
        /// </summary>
        public MessageBoxResult ShowMessage(Window owner, string content, string title = "提示", Screen screen = null)
        {
            Show(owner, content, title, 0, screen);
            return MessageBoxResult.None;
        }

        public MessageBoxResult ShowQuestion(Window owner, string content, string title = "提示", Screen screen = null)
        {
            var r = Show(owner, content, title, 1, screen);
            // Mapping of the nullable dialog result: true gives OK, false gives Cancel, and null
            // gives None.
            if (r == true)
                return MessageBoxResult.OK;
            else if (r == false)
                return MessageBoxResult.Cancel;
            else
                return MessageBoxResult.None;
        }

        private bool? Show(Window owner, string content, string title, int mode, Screen screen)
        {
            try
            {
                var window = UIHelper.CreateWindow(module, "messagebox.xaml", "torsavia.messagebox");
                if (window.DataContext is IMessageBox mb)
                {
                    mb.Content = content;
                    mb.Title = title;
                    mb.Mode = mode;
                }

                // Placement order: an owner wins and centres the dialog on it. Without an owner, a
                // null screen centres it on the screen. Otherwise appHelper positions it on the
                // given screen.
                if (owner != null)
                {
                    window.Owner = owner;
                    window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
                else if (screen == null)
                {
                    window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
                else
                {
                    appHelper.SetWindowInScreenCenter(screen, window);
                }
                return window.ShowDialog();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
        }
    }
}
