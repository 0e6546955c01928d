/*
 * Physical adapter settings: four flags on top of the adapter, hypervisor and item fields. Restore
 * runs through the whole chain before matching the flags here. Store appends the flags last. Each
 * flag is always written, so false values reach storage explicitly and a reload does not depend on
 * defaults.
 */
using System;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public class PhysicalAdapterConfiguration : AdapterConfiguration
    {
        #region Public Properties

        public Boolean IsBound { get; set; }
        public Boolean IsManagement { get; set; }
        public Boolean IsPreconfigured { get; set; }
        public Boolean IsClusterRole { get; set; }

        #endregion

        #region IStorableObject

        public override bool Restore(String name, String value)
        {
            // The full chain is tried first: item configuration, hypervisor element, then adapter.
            // Only names unknown to all of them reach the switch.
            if (base.Restore(name, value)) return true;

            switch (name)
            {
                case nameof(IsBound):
                    IsBound = RestoreValue<bool>(value);
                    break;

                case nameof(IsManagement):
                    IsManagement = RestoreValue<bool>(value);
                    break;

                case nameof(IsPreconfigured):
                    IsPreconfigured = RestoreValue<bool>(value);
                    break;

                case nameof(IsClusterRole):
                    IsClusterRole = RestoreValue<bool>(value);
                    break;
                // Returning false tells the caller no level recognised the name. No subclass is
                // shown to claim it.
                default:
                    return false;
            }

            return true;
        }

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);

            // Flags are written in the same order they are matched in Restore, after every
            // inherited field.
            StoreValue(storage, nameof(IsBound), IsBound);
            StoreValue(storage, nameof(IsManagement), IsManagement);
            StoreValue(storage, nameof(IsPreconfigured), IsPreconfigured);
            StoreValue(storage, nameof(IsClusterRole), IsClusterRole);
        }
        #endregion
    }
}
