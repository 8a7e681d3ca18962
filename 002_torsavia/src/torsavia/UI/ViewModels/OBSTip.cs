using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;
using Calabash.Util.Win32;
using torsavia.Abstract;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace torsavia.UI.ViewModels
{
    [Inject(LifetimeType.InstancePerDependency, typeof(IViewModel), "torsavia.obstip")]
    public class OBSTip : ViewModel, IOBSTipWindow
    {
        private Window window;

        public OBSTip()
        {
            this.TitleBarDrag = new CalabashCommand(this.OnTitleBarDrag);
            this.CloseClick = new CalabashCommand(this.OnCloseClick);
            this.OKClick = new CalabashCommand(this.OnOKClick);
            this.CancelClick = new CalabashCommand(this.OnCancelClick);
            this.ToDownload = new CalabashCommand(this.OnToDownload);
            this.ToQQ = new CalabashCommand(this.OnToQQ);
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
            this.window?.Close();
        }

        /// <summary>
        /// Closes a modal dialog with true; Cancel does the same with false.
        /// </summary>
        private void OnOKClick(object obj)
        {
            if (this.window != null)
            {
                window.DialogResult = true;
            }
        }

        private void OnCancelClick(object obj)
        {
            if (this.window != null)
            {
                window.DialogResult = false;
            }
        }

        private void OnToDownload(object obj)
        {
            OpenUrl("https://d.download.example");
        }

        /// <summary>
        /// QQLink is read at click time, so a value assigned after construction is used; a null or
        /// empty link does nothing.
        /// </summary>
        private void OnToQQ(object obj)
        {
            OpenUrl(QQLink);
        }

        /// <summary>
        /// Hands the address to ShellExecute with the open verb and no owner window, so the shell
        /// picks the registered handler, such as the default browser for an http address. The empty
        /// check keeps a blank link from reaching the shell.
        /// </summary>
        private void OpenUrl(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                Win32Helper.ShellExecute(
                    IntPtr.Zero,
                    "open",
                    url,
                    null,
                    null,
                    Calabash.Util.Win32.ShowCommands.SW_SHOWNORMAL);
            }
        }

        /// <summary>
        /// Must be set before the commands can act; until then they do nothing.
        /// </summary>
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
        public ICommand CancelClick
        {
            get;
        }
        [Obfuscation(Exclude = true)]
        public ICommand ToDownload
        {
            get;
        }
        [Obfuscation(Exclude = true)]
        public ICommand ToQQ
        {
            get;
        }
        [Obfuscation(Exclude = true)]
        public string Content
        {
            get;
            set;
        }
        [Obfuscation(Exclude = true)]
        public string QQGroup
        {
            get;
            set;
        }
        [Obfuscation(Exclude = true)]
        public string QQLink
        {
            get;
            set;
        }
    }
}
