/*
 * Per-host configuration that adds a host connection and two directories to the inherited computer
 * name and item fields. All of them go through the name/value store-and-restore chain. The
 * connection is a nested stored object and is written only when present. The directories are plain
 * strings that are always written.
 */
using System;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.Config;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public class HypervHostConfiguration : HypervisorConfiguration
    {
        #region Public Properties

        public StorableConnectionData Connection { get; set; }
        public string VirtualMachineDirectory { get; set; }
        public string TempDirectory { get; set; }

        #endregion

        #region StorableItem

        public override bool Restore(String name, String value)
        {
            // The hypervisor and item configuration bases handle ComputerName, Id, Name,
            // InventoryId and Operation before this switch runs.
            if (base.Restore(name, value)) return true;

            switch (name)
            {
                case nameof(Connection):
                    Connection = RestoreInnerObject<StorableConnectionData>(value);
                    break;

                case nameof(VirtualMachineDirectory):
                    VirtualMachineDirectory = RestoreString(value);
                    break;

                case nameof(TempDirectory):
                    TempDirectory = RestoreString(value);
                    break;

                default:
                    return false;
            }

            return true;
        }

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);

            // A null connection produces no entry. After a reload it therefore stays null instead
            // of becoming an empty connection object.
            if (Connection != null)
            {
                StoreInnerObject(storage, nameof(Connection), Connection);
            }

            // StoreString runs even for null directories, unlike the connection guarded above.
            StoreString(storage, nameof(VirtualMachineDirectory),VirtualMachineDirectory);
            StoreString(storage, nameof(TempDirectory), TempDirectory);
        }

        #endregion
    }
}
