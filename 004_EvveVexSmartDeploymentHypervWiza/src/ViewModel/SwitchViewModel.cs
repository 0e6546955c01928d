/*
 * Describes a virtual switch for the wizard: its identifiers, name, bandwidth reservation mode,
 * read-only flag and attached physical adapter. It reports an error when the name is blank and
 * orders switches by name.
 */
using System;
using EvveVex.Integrations.Common.Management;
using EvveVex.SmartDeployment.Clients.Common.WpfHelper;
using EvveVex.SmartDeployment.HypervWizard.Properties;

namespace EvveVex.SmartDeployment.HypervWizard.ViewModel
{
    public class SwitchViewModel : BindableBaseDataValidation, IComparable
    {
        public string Id { get; set; }

        public string InventoryId { get; set; }

        private string _name;

        public string Name
        {
            get => _name;
            set
            {
                _name = value;

                RaisePropertyChanged("Name");
                // The name is the only validated property, so its error state is refreshed with
                // each change.
                RaiseErrorChanged();
            }
        }

        public BandwidthReservationMode BandwidthReservationMode { get; set; }

        public bool IsReadOnly { get; set; }

        public PhysicalAdapterViewModel PhysicalAdapter { get; set; }

        #region IDataError Members

        public override string this[string propertyName]
        {
            get
            {
                // Whitespace-only names such as "  " count as empty.
                if (propertyName == "Name" && string.IsNullOrWhiteSpace(_name))
                    return Resources.NetworkConfigSwitchNameEmpty;

                return string.Empty;
            }
        }

        #endregion

        public int CompareTo(object obj)
        {
            // A null or non-switch argument throws ArgumentOutOfRangeException; otherwise names
            // are compared culture-sensitively.
            if (!(obj is SwitchViewModel other))
                throw new ArgumentOutOfRangeException(nameof(obj));

            return Name.CompareTo(other.Name);
        }
    }
}
