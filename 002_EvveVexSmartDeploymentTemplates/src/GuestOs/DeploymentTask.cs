/*
 * Carries the working state of one guest deployment: temporary and ISO paths, host and VM
 * identifiers, controller and drive ids, and a connection to the VM. It saves and reloads that
 * state as name/value pairs so a task can be rebuilt from storage. Restore passes each pair up the
 * base chain first, then matches it against this class's own property names, and returns false for
 * unknown names so a derived task can claim them. Store writes base fields first, then each
 * property in a fixed order. A null nested connection or a null controller array writes no entry
 * at all.
 */
using System;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.Config;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    /// <summary>
    /// Abstract; the derived tasks in this document add host-specific fields on top of these, or
    /// none.
    /// </summary>
    public abstract class DeploymentTask : StorableObject
    {
        #region Public Properties

        public String Id { get; set; }
        public String TempDirectory { get; set; }
        public String TempAutounattendIsoPath { get; set; }
        /// <summary>
        /// Selected host 
        /// </summary>
        public String HypervisorId { get; set; }
        public String VirtualMachineName { get; set; }
        public String DataRoot { get; set; }
        public String SysprepIsoPath { get; set; }
        public String AutounattendIsoPath { get; set; }
        public String SystemVhdPath { get; set; }
        public String ComputerName { get; set; }
        public String StorageServerId { get; set; }
        public String StorageClientId { get; set; }
        public String ManagementPortId { get; set; }
        public StorableConnectionData VirtualMachineConnection { get; set; }
        public String VirtualMachineId { get; set; }
        public String SystemScsiControllerId { get; set; }
        /// <summary>
        /// Saved as its own value, separate from StorageScsiControllers. Its number is restored as
        /// written and is not recomputed from the array's length.
        /// </summary>
        public Int32 StorageScsiControllersCount { get; set; }
        public String[] StorageScsiControllers { get; set; }
        public String SystemDiskDriveId { get; set; }
        public String SysprepDvdDriveId { get; set; }
        public String SysprepDvdDiskId { get; set; }
        public String AutounattendDvdDriveId { get; set; }
        public String AutounattendDvdDiskId { get; set; }
        /// <summary>
        /// A plain flag restored through RestoreValue&lt;Boolean&gt;. It defaults to false when no
        /// entry for it is read.
        /// </summary>
        public Boolean SkipIsoCopyIfExists { get; set; }
        #endregion

        #region IStorableObject

        public override bool Restore(String name, String value)
        {
            // A true result means an ancestor consumed the name. The switch below therefore only
            // sees names the base chain did not recognise.
            if (base.Restore(name, value)) return true;

            switch (name)
            {
                case nameof(Id):
                    Id = RestoreString(value);
                    break;

                case nameof(TempDirectory):
                    TempDirectory = RestoreString(value);
                    break;

                case nameof(TempAutounattendIsoPath):
                    TempAutounattendIsoPath = RestoreString(value);
                    break;

                case nameof(HypervisorId):
                    HypervisorId = RestoreString(value);
                    break;

                case nameof(VirtualMachineName):
                    VirtualMachineName = RestoreString(value);
                    break; 

                case nameof(DataRoot):
                    DataRoot = RestoreString(value);
                    break;

                case nameof(SysprepIsoPath):
                    SysprepIsoPath = RestoreString(value);
                    break;

                case nameof(AutounattendIsoPath):
                    AutounattendIsoPath = RestoreString(value);
                    break;

                case nameof(SystemVhdPath):
                    SystemVhdPath = RestoreString(value);
                    break;

                case nameof(ComputerName):
                    ComputerName = RestoreString(value);
                    break;

                case nameof(StorageServerId):
                    StorageServerId = RestoreString(value);
                    break;

                case nameof(StorageClientId):
                    StorageClientId = RestoreString(value);
                    break;

                case nameof(ManagementPortId):
                    ManagementPortId = RestoreString(value);
                    break;

                case nameof(VirtualMachineConnection):
                    // The value holds a nested stored object, which RestoreInnerObject rebuilds as
                    // a new StorableConnectionData instead of a plain string.
                    VirtualMachineConnection = RestoreInnerObject<StorableConnectionData>(value);
                    break;

                case nameof(VirtualMachineId):
                    VirtualMachineId = RestoreString(value);
                    break;

                case nameof(SystemScsiControllerId):
                    SystemScsiControllerId = RestoreString(value);
                    break;

                case nameof(StorageScsiControllersCount):
                    // Restored through RestoreValue as an Int32, matching the StoreValue call used
                    // when saving it.
                    StorageScsiControllersCount = RestoreValue<Int32>(value);
                    break;

                case nameof(StorageScsiControllers):
                    // Rebuilt through RestoreInnerStringArray, the counterpart of
                    // StoreInnerStringArray in Store.
                    StorageScsiControllers = RestoreInnerStringArray(value);
                    break;

                case nameof(SystemDiskDriveId):
                    SystemDiskDriveId = RestoreString(value);
                    break;

                case nameof(SysprepDvdDriveId):
                    SysprepDvdDriveId = RestoreString(value);
                    break;

                case nameof(SysprepDvdDiskId):
                    SysprepDvdDiskId = RestoreString(value);
                    break;

                case nameof(AutounattendDvdDriveId):
                    AutounattendDvdDriveId = RestoreString(value);
                    break;

                case nameof(AutounattendDvdDiskId):
                    AutounattendDvdDiskId = RestoreString(value);
                    break;

                case nameof(SkipIsoCopyIfExists):
                    SkipIsoCopyIfExists = RestoreValue<Boolean>(value);
                    break;

                // Unknown names are not an error here. Returning false hands them to a subclass
                // override that called this method first.
                default:
                    return false;
            }

            return true;
        }

        public override void Store(StringBuilder storage)
        {
            // Base fields are written before this class's fields, the same order in which Restore
            // consults the chain.
            base.Store(storage);

            StoreString(storage, nameof(Id), Id);
            StoreString(storage, nameof(TempDirectory), TempDirectory);
            StoreString(storage, nameof(TempAutounattendIsoPath), TempAutounattendIsoPath);
            StoreString(storage, nameof(HypervisorId), HypervisorId);
            StoreString(storage, nameof(VirtualMachineName), VirtualMachineName);
            StoreString(storage, nameof(DataRoot), DataRoot);
            StoreString(storage, nameof(SysprepIsoPath), SysprepIsoPath);
            StoreString(storage, nameof(AutounattendIsoPath), AutounattendIsoPath);
            StoreString(storage, nameof(SystemVhdPath), SystemVhdPath);
            StoreString(storage, nameof(ComputerName), ComputerName);
            StoreString(storage, nameof(StorageServerId), StorageServerId);
            StoreString(storage, nameof(StorageClientId), StorageClientId);
            StoreString(storage, nameof(ManagementPortId), ManagementPortId);

            // A null connection writes no entry, so reloading this output leaves the property at
            // its default instead of calling RestoreInnerObject on an empty value. String
            // properties, by contrast, always go through StoreString even when null.
            if (VirtualMachineConnection != null)
            {
                StoreInnerObject(storage, nameof(VirtualMachineConnection), VirtualMachineConnection);
            }

            StoreString(storage, nameof(VirtualMachineId), VirtualMachineId);
            StoreString(storage, nameof(SystemScsiControllerId), SystemScsiControllerId);
            // Written by StoreValue even when zero. A count of 0 therefore still produces an
            // entry.
            StoreValue(storage, nameof(StorageScsiControllersCount), StorageScsiControllersCount);
            
            // Same rule as the connection: a null array is skipped entirely, while an empty array
            // is still passed to StoreInnerStringArray.
            if (StorageScsiControllers != null)
            {
                StoreInnerStringArray(storage, nameof(StorageScsiControllers), StorageScsiControllers);
            }

            StoreString(storage, nameof(SystemDiskDriveId), SystemDiskDriveId);
            StoreString(storage, nameof(SysprepDvdDriveId), SysprepDvdDriveId);
            StoreString(storage, nameof(SysprepDvdDiskId), SysprepDvdDiskId);
            StoreString(storage, nameof(AutounattendDvdDriveId), AutounattendDvdDriveId);
            StoreString(storage, nameof(AutounattendDvdDiskId), AutounattendDvdDiskId);
            // StoreValue writes the Boolean as a value, not a string, matching
            // RestoreValue<Boolean> on the reading side.
            StoreValue(storage, nameof(SkipIsoCopyIfExists), SkipIsoCopyIfExists);
        }

        #endregion
    }
}
