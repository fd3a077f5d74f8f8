// Stand-in for Mvvmicro (ViewModelBase): INotifyPropertyChanged base class of the EBike view models.
// RaiseProperty raises PropertyChanged at once on the calling thread, without comparing values.
using System.ComponentModel;

namespace Mvvmicro
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaiseProperty(string property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }

        protected void RaiseProperties(params string[] properties)
        {
            foreach (var property in properties)
                RaiseProperty(property);
        }
    }
}
