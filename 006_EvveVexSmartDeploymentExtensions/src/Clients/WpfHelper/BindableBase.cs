using System.ComponentModel;

namespace EvveVex.SmartDeployment.Clients.Common.WpfHelper
{
    /// <summary>
    /// The base of the wizard's view models: tells the bound views that a property changed.
    /// </summary>
    public abstract class BindableBase : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised with the name of a property whose value changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Tells the listeners that the named property changed; an empty name means all of them.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
