// Stand-in for the host API (VisualComponents.UX.Shared): Bindable<T>, a wrapper that exposes an object to
// XAML bindings and forwards its change notifications.
using System.ComponentModel;

namespace VisualComponents.UX.Shared
{
    public class Bindable<T> : INotifyPropertyChanged
    {
        public Bindable(T value)
        {
            Value = value;
            INotifyPropertyChanged notifying = value as INotifyPropertyChanged;
            if (notifying != null)
            {
                notifying.PropertyChanged += (sender, e) => OnPropertyChanged(e);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public T Value { get; private set; }

        private void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
