/*
 * Holds one host's network setup for binding: its physical adapters, the switches offered for
 * adapters and for bindings, and the network bindings whose StaticIp values NetworkViewModel reads
 * and writes by network Id.
 */
using EvveVex.SmartDeployment.Clients.Common.WpfHelper;

namespace EvveVex.SmartDeployment.HypervWizard.ViewModel
{
    public class HostNetworkViewModel : BindableBase
    {
        public string Name { get; set; }
        public bool IsReadOnly { get; set; }
        private SwitchViewModel[] _adapterSwitches;
        private SwitchViewModel[] _bindingSwitches;
        private NetworkBindingViewModel[] _networkBindings;

        /// <summary>
        /// A plain property, so replacing it raises no change notification, unlike the three arrays
        /// below.
        /// </summary>
        public PhysicalAdapterViewModel[] PhysicalAdapters { get; set; }

        public SwitchViewModel[] AdapterSwitches
        {
            get => _adapterSwitches;

            set
            {
                _adapterSwitches = value;
                // Raised only when the array is replaced; edits to its elements are not announced
                // here.
                RaisePropertyChanged("AdapterSwitches");
            }
        }

        public SwitchViewModel[] BindingSwitches
        {
            get => _bindingSwitches;
            set
            {
                _bindingSwitches = value;
                RaisePropertyChanged("BindingSwitches");
            }
        }

        public NetworkBindingViewModel[] NetworkBindings
        {
            get => _networkBindings;

            set
            {
                _networkBindings = value;
                RaisePropertyChanged("NetworkBindings");
            }
        }
    }
}
