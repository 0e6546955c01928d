/*
 * Port configuration for a virtual machine that adds one integer group index to the virtual port
 * fields. Like the other configurations, Restore defers to the base chain first and Store appends
 * its own value last.
 */
using System;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public class VirtualMachinePortConfiguration : VirtualPortConfiguration
    {
        #region Public Properties

        public Int32 GroupIndex { get; set; }

        #endregion

        #region IStorableObject

        public override bool Restore(String name, String value)
        {
            if (base.Restore(name, value)) return true;

            switch (name)
            {
                case nameof(GroupIndex):
                    // Converted through RestoreValue to Int32. Without an entry it stays 0.
                    GroupIndex = RestoreValue<Int32>(value);
                    break;

                default:
                    return false;
            }

            return true;
        }

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);

            StoreValue(storage, nameof(GroupIndex), GroupIndex);
        }
        #endregion
    }
}
