/*
 * Wraps a physical network adapter's name and inventory id with change notification, and orders
 * adapters by name.
 */
using System;
using EvveVex.SmartDeployment.Clients.Common.WpfHelper;

namespace EvveVex.SmartDeployment.HypervWizard.ViewModel
{
    public class PhysicalAdapterViewModel : BindableBase, IComparable
    {
        private string _name;
        private string _id;

        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                RaisePropertyChanged("Name");
            }
        }

        public string InventoryId
        {
            get => _id;
            set
            {
                _id = value;
                RaisePropertyChanged("InventoryId");
            }
        }

        /// <summary>
        /// Orders by Name using culture-sensitive string comparison; a null argument or any other
        /// type throws ArgumentOutOfRangeException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is PhysicalAdapterViewModel == false)
                throw new ArgumentOutOfRangeException(nameof(obj));
            var other = obj as PhysicalAdapterViewModel;

            return Name.CompareTo(other.Name);
        }
    }
}
