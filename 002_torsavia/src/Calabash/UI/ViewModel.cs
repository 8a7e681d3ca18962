using System.ComponentModel;
using Calabash.UI.Common;

namespace Calabash.UI
{
    /// <summary>
    /// Base of the view models. WPF bindings marshal PropertyChanged to the UI thread themselves,
    /// so TriggerPropertyChanged may be called from worker threads.
    /// </summary>
    public abstract class ViewModel : INotifyPropertyChanged, IViewModel
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void TriggerPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
