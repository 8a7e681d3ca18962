using System.Windows;
using System.Windows.Input;

namespace Calabash.UI.Behaviors
{
    /// <summary>
    /// Attached command run on an element's PreviewTextInput, with the TextCompositionEventArgs as
    /// its parameter, so a view model can set Handled to reject the typed text.
    /// </summary>
    public static class PreviewTextInputBehavior
    {
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.RegisterAttached("Command", typeof(ICommand), typeof(PreviewTextInputBehavior),
                new PropertyMetadata(null, OnCommandChanged));

        public static ICommand GetCommand(DependencyObject element)
        {
            return (ICommand)element.GetValue(CommandProperty);
        }

        public static void SetCommand(DependencyObject element, ICommand value)
        {
            element.SetValue(CommandProperty, value);
        }

        private static void OnCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UIElement element)
            {
                element.PreviewTextInput -= OnPreviewTextInput;
                if (e.NewValue != null)
                {
                    element.PreviewTextInput += OnPreviewTextInput;
                }
            }
        }

        private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            GetCommand((DependencyObject)sender)?.Execute(e);
        }
    }
}
