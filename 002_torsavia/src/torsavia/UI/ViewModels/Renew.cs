/*
 * View model for a renewal tip window. OK raises OnRenew for any subscriber and then closes the
 * window; Close just closes it. Closing goes through the UI dispatcher and clears the stored
 * window, so it can be called from any thread and more than once.
 */
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace torsavia.UI.ViewModels
{
    [Inject(LifetimeType.InstancePerDependency, typeof(IViewModel), "torsavia.renew")]
    public class Renew : ViewModel, Abstract.IRenewTip
    {
        private Window window;

        public Renew()
        {
            this.TitleBarDrag = new CalabashCommand(this.OnTitleBarDrag);
            this.CloseClick = new CalabashCommand(this.OnCloseClick);
            this.OKClick = new CalabashCommand(this.OnOKClick);
        }

        /// <summary>
        /// Waits 300000 ms, five minutes, on a pool thread and then closes through OnCloseClick,
        /// which handles the switch to the UI thread.
        /// </summary>
        private void OnAutoClose()
        {
            Task.Run(() =>
            {
                System.Threading.Thread.Sleep(300000);
                OnCloseClick(null);
            });
        }

        private void OnTitleBarDrag(object obj)
        {
            try
            {
                this.window?.DragMove();
            }
            catch { }
        }

        private void OnCloseClick(object obj)
        {
            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (this.window != null)
                    {
                        this.window.Close();
                        // Clearing the reference turns a second close into a no-op.
                        this.window = null;
                    }
                });
            }
            catch { }
        }

        private void OnOKClick(object obj)
        {
            // OnRenew is raised with null event args, and its handlers run while the window is
            // still open.
            this.OnRenew?.Invoke(this, null);
            OnCloseClick(null);
        }

        public Window OwnerWindow
        {
            set { this.window = value; }
        }

        [Obfuscation(Exclude = true)]
        public ICommand TitleBarDrag
        {
            get;
        }
        [Obfuscation(Exclude = true)]
        public ICommand CloseClick
        {
            get;
        }
        [Obfuscation(Exclude = true)]
        public ICommand OKClick
        {
            get;
        }
        [Obfuscation(Exclude = true)]
        public string Icon
        {
            get;
            set;
        }
        [Obfuscation(Exclude = true)]
        public string Content
        {
            get;
            set;
        }

        public event EventHandler OnRenew;
    }
}
