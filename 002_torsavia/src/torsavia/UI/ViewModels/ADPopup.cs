/*
 * Backs a popup whose commands drag its window, close it, or act on a click using Action and
 * Option. The window arrives through OwnerWindow, and without it drag and close do nothing. A
 * click either opens Option as a web link or publishes ShowPluginDetail on the message bus, and it
 * closes the popup in both cases.
 */
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using torsavia.Abstract;
using Calabash.Util.Win32;
using System.Threading.Tasks;
using torsavia.Common;
using System;

namespace torsavia.UI.ViewModels
{
    [Inject(LifetimeType.InstancePerDependency, typeof(IViewModel), "torsavia.ad")]
    public class ADPopup : ViewModel, IADPopup
    {
        private readonly IMessageBus messageBus;
        /// <summary>
        /// Cleared after closing, so a repeated close finds null and does nothing.
        /// </summary>
        private Window window;

        public ADPopup(IMessageBus messageBus)
        {
            this.messageBus = messageBus;

            TitleBarDrag = new CalabashCommand(OnTitleBarDrag);
            CloseClick = new CalabashCommand(OnCloseClick);
            ADClick = new CalabashCommand(OnADClcik);
        }

        /// <summary>
        /// Action 0 opens Option through the shell only when it parses as an absolute http or https
        /// URI; otherwise nothing opens. Any other Action value publishes on a pool thread without
        /// waiting.
        /// </summary>
        void OnADClcik(object obj)
        {
            // With no Option there is nothing to act on, so the popup just closes.
            if (string.IsNullOrEmpty(Option))
            {
                OnCloseClick(null);
                return;
            }
            if (Action == 0)
            {
                if (!string.IsNullOrEmpty(Option)
                    && Uri.TryCreate(Option, UriKind.Absolute, out var link)
                    && (link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps))
                {
                    Win32Helper.ShellExecute(IntPtr.Zero, "open",Option,null,null,ShowCommands.SW_SHOWNORMAL);
                }
            }
            else
            {
                Task.Run(() =>
                {
                    messageBus.Publish(new ShowPluginDetail(Option));
                });
            }

            OnCloseClick(null);
        }
        void OnTitleBarDrag(object obj)
        {
            try
            {
                // Runs on the UI dispatcher. Exceptions, such as DragMove throwing when the left
                // mouse button is not down, are swallowed.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    window?.DragMove();
                });
            }
            catch
            {
            }
        }
        void OnCloseClick(object obj)
        {
            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (window != null)
                    {
                        window.Close();
                        window = null;
                    }
                });
            }
            catch
            {
            }
           
        }

        public Window OwnerWindow { set =>window=value; }
        [Obfuscation(Exclude = true)]
        public ICommand TitleBarDrag { get; }
        [Obfuscation(Exclude = true)]
        public ICommand CloseClick { get; }
        [Obfuscation(Exclude = true)]
        public ICommand ADClick { get; }
        [Obfuscation(Exclude = true)]
        public string Name { get; set; }
        [Obfuscation(Exclude = true)]
        public string ImageUrl { get; set; }
        [Obfuscation(Exclude = true)]
        public int Action { get; set; }
        [Obfuscation(Exclude = true)]
        public string Option { get; set; }
    }
}
