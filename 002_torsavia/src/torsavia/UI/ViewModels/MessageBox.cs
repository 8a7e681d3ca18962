/*
 * View model for a simple dialog: the view binds to Title, Content, Mode and the four commands,
 * and the code that shows the dialog hands over the window through the write-only OwnerWindow.
 * Until a window is set, every command does nothing.
 */
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;
using torsavia.Abstract;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace torsavia.UI.ViewModels
{
    [Inject(LifetimeType.InstancePerDependency, typeof(IViewModel), "torsavia.messagebox")]
    public class MessageBox : ViewModel, IMessageBox
    {
        private Window window;

        public MessageBox() 
        {
            this.TitleBarDrag = new CalabashCommand(this.OnTitleBarDrag);
            this.CloseClick = new CalabashCommand(this.OnCloseClick);
            this.OKClick = new CalabashCommand(this.OnOKClick);
            this.CancelClick = new CalabashCommand(this.OnCancelClick);
        }

        private void OnTitleBarDrag(object obj)
        {
            try
            {
                // DragMove throws InvalidOperationException when the left mouse button is not
                // down; that error and any other is swallowed, so a stray drag command cannot
                // bring the dialog down.
                this.window?.DragMove();
            }
            catch { }
        }

        private void OnCloseClick(object obj)
        {
            this.window?.Close();
        }

        /// <summary>
        /// Setting DialogResult closes a window opened with ShowDialog and becomes its return
        /// value; on a window not shown modally, WPF throws instead.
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

        public Window OwnerWindow
        {
            set { this.window = value; }
        }

        [Obfuscation (Exclude =true)]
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
        /// <summary>
        /// Plain auto-properties with no change notification, so Title and Content must be set
        /// before the view binds to them.
        /// </summary>
        [Obfuscation (Exclude =true)]
        public string Content
        {
            get;
            set;
        }
        [Obfuscation(Exclude = true)]
        public string Title
        {
            get;
            set;
        }
        /// <summary>
        /// 对话框模式，1=ok，2=cancel，3=OK、cancel
        /// </summary>
        [Obfuscation(Exclude = true)]
        public int Mode
        {
            get;
            set;
        }
    }
}
