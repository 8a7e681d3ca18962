/*
 * View model for a success notice window that offers only title-bar dragging and closing. Both act
 * on the window handed over through OwnerWindow and do nothing until one is set.
 */
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;
using Newtonsoft.Json;
using torsavia.Abstract;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace torsavia.UI.ViewModels
{
    [Inject(LifetimeType.InstancePerDependency, typeof(IViewModel), "torsavia.success")]
    public class Success : ViewModel, Abstract.ISuccessWindow
    {
        private Window window;

        public Success()
        {
            this.TitleBarDrag = new CalabashCommand(this.OnTitleBarDrag);
            this.CloseClick = new CalabashCommand(this.OnCloseClick);
        }

        private void OnTitleBarDrag(object obj)
        {
            // Errors from DragMove, such as a drag started without the left button pressed, are
            // swallowed.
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
    }
}
