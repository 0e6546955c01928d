/*
 * Abstract description of one guest OS deployment job: the identifiers, file paths, storage device
 * names and drive ids used while a virtual machine is set up, plus a nested connection and a list
 * of allowed pool devices. State lives only in these properties and reaches storage through Store
 * and Restore. Derived tasks extend both methods by calling the base first and then handling their
 * own keys. Every key is a string literal repeated in both methods, so a new property must be
 * added to both with the same spelling.
 */
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Templates.Config;

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS;
public abstract class DeploymentTask : StorableObject
{
    #region Properties
    public string Id {
        get;
        set;
    }

    public string TempDirectory {
        get;
        set;
    }

    public string TempAutounattendIsoPath {
        get;
        set;
    }

    public string HypervisorId {
        get;
        set;
    }

    public string VirtualMachineName {
        get;
        set;
    }

    public string SysprepIsoPath {
        get;
        set;
    }

    public string AutounattendIsoPath {
        get;
        set;
    }

    public string TargetISOStorageDeviceName {
        get;
        set;
    }

    public string TargetVMStorageDeviceName {
        get;
        set;
    }

    public string ComputerName {
        get;
        set;
    }

    public string StorageServerId {
        get;
        set;
    }

    public string StorageClientId {
        get;
        set;
    }

    public string ManagementPortId {
        get;
        set;
    }

    /// <summary>
    /// Optional list: when it is null, Store writes no entry, so after a round trip it stays null
    /// rather than becoming empty.
    /// </summary>
    public string[] ValidPoolStorageDeviceNames
    {
        get;
        set;
    }

    /// <summary>
    /// Nested connection stored as an inner object; like the pool list, it is omitted when null and
    /// left null by Restore.
    /// </summary>
    public StorableConnectionData VirtualMachineConnection {
        get;
        set;
    }

    public string VirtualMachineId {
        get;
        set;
    }

    public string SystemDiskDriveId {
        get;
        set;
    }

    public string SysprepDvdDriveId {
        get;
        set;
    }

    public string SysprepDvdDiskId {
        get;
        set;
    }

    public string AutounattendDvdDriveId {
        get;
        set;
    }

    public string AutounattendDvdDiskId {
        get;
        set;
    }

    /// <summary>
    /// The only non-string scalar in this class; it is written with StoreValue and read back with
    /// RestoreValue&lt;bool&gt;.
    /// </summary>
    public bool SkipIsoCopyIfExists {
        get;
        set;
    }
    #endregion

    #region Store/Restore

    /// <summary>
    /// Matches entries by name one at a time, so the order of keys in storage does not matter. It
    /// returns true when the name was consumed here or by the base class and false otherwise, which
    /// lets a derived class try the name next.
    /// </summary>
    public override bool Restore(string name, string value)
    {
        // The base class gets first claim; if it also used one of these key names, this class
        // would never see the value.
        if (base.Restore(name, value))
        {
            return true;
        }

        switch (name)
        {
            case "Id":
                Id = StorableItem.RestoreString(value);
                break;

            case "TempDirectory":
                TempDirectory = StorableItem.RestoreString(value);
                break;

            case "TempAutounattendIsoPath":
                TempAutounattendIsoPath = StorableItem.RestoreString(value);
                break;

            case "HypervisorId":
                HypervisorId = StorableItem.RestoreString(value);
                break;

            case "VirtualMachineName":
                VirtualMachineName = StorableItem.RestoreString(value);
                break;

            case "SysprepIsoPath":
                SysprepIsoPath = StorableItem.RestoreString(value);
                break;

            case "AutounattendIsoPath":
                AutounattendIsoPath = StorableItem.RestoreString(value);
                break;

            case "TargetISOStorageDeviceName":
                TargetISOStorageDeviceName = StorableItem.RestoreString(value);
                break;

            case "TargetVMStorageDeviceName":
                TargetVMStorageDeviceName = StorableItem.RestoreString(value);
                break;

            case "ComputerName":
                ComputerName = StorableItem.RestoreString(value);
                break;

            case "StorageServerId":
                StorageServerId = StorableItem.RestoreString(value);
                break;

            case "StorageClientId":
                StorageClientId = StorableItem.RestoreString(value);
                break;

            case "ManagementPortId":
                ManagementPortId = StorableItem.RestoreString(value);
                break;

            case "ValidPoolStorageDeviceNames":
                // Array and object values go through the inner restore helpers, mirroring the
                // StoreInnerStringArray and StoreInnerObject calls in Store.
                ValidPoolStorageDeviceNames = StorableItem.RestoreInnerStringArray(value);
                break;

            case "VirtualMachineConnection":
                VirtualMachineConnection = StorableItem.RestoreInnerObject<StorableConnectionData>(value);
                break;

            case "VirtualMachineId":
                VirtualMachineId = StorableItem.RestoreString(value);
                break;

            case "SystemDiskDriveId":
                SystemDiskDriveId = StorableItem.RestoreString(value);
                break;

            case "SysprepDvdDriveId":
                SysprepDvdDriveId = StorableItem.RestoreString(value);
                break;

            case "SysprepDvdDiskId":
                SysprepDvdDiskId = StorableItem.RestoreString(value);
                break;

            case "AutounattendDvdDriveId":
                AutounattendDvdDriveId = StorableItem.RestoreString(value);
                break;

            case "AutounattendDvdDiskId":
                AutounattendDvdDiskId = StorableItem.RestoreString(value);
                break;

            case "SkipIsoCopyIfExists":
                SkipIsoCopyIfExists = StorableItem.RestoreValue<bool>(value);
                break;

            // Unknown names fall through to false so that ProxmoxDeploymentTask can check for
            // HostConnection.
            default:
                return false;
        }

        return true;
    }
  
    /// <summary>
    /// Writes the base entries, then the scalar strings, then the optional array and connection,
    /// then the remaining ids and the bool flag.
    /// </summary>
    public override void Store(StringBuilder storage)
    {
        base.Store(storage);

        StorableItem.StoreString(storage, "Id", Id);
        StorableItem.StoreString(storage, "TempDirectory", TempDirectory);
        StorableItem.StoreString(storage, "TempAutounattendIsoPath", TempAutounattendIsoPath);
        StorableItem.StoreString(storage, "HypervisorId", HypervisorId);
        StorableItem.StoreString(storage, "VirtualMachineName", VirtualMachineName);
        StorableItem.StoreString(storage, "SysprepIsoPath", SysprepIsoPath);
        StorableItem.StoreString(storage, "AutounattendIsoPath", AutounattendIsoPath);
        StorableItem.StoreString(storage, "TargetISOStorageDeviceName", TargetISOStorageDeviceName);
        StorableItem.StoreString(storage, "TargetVMStorageDeviceName", TargetVMStorageDeviceName);
        StorableItem.StoreString(storage, "ComputerName", ComputerName);
        StorableItem.StoreString(storage, "StorageServerId", StorageServerId);
        StorableItem.StoreString(storage, "StorageClientId", StorageClientId);
        StorableItem.StoreString(storage, "ManagementPortId", ManagementPortId);

        // Because of these null checks, an unset list or connection leaves no key at all, unlike
        // the plain strings, which are passed to StoreString whatever their value.
        if (ValidPoolStorageDeviceNames != null)
        {
            StorableItem.StoreInnerStringArray(storage, "ValidPoolStorageDeviceNames", ValidPoolStorageDeviceNames);
        }

        if (VirtualMachineConnection != null)
        {
            StorableItem.StoreInnerObject(storage, "VirtualMachineConnection", VirtualMachineConnection);
        }

        StorableItem.StoreString(storage, "VirtualMachineId", VirtualMachineId);
        StorableItem.StoreString(storage, "SystemDiskDriveId", SystemDiskDriveId);
        StorableItem.StoreString(storage, "SysprepDvdDriveId", SysprepDvdDriveId);
        StorableItem.StoreString(storage, "SysprepDvdDiskId", SysprepDvdDiskId);
        StorableItem.StoreString(storage, "AutounattendDvdDriveId", AutounattendDvdDriveId);
        StorableItem.StoreString(storage, "AutounattendDvdDiskId", AutounattendDvdDiskId);
        StorableItem.StoreValue(storage, "SkipIsoCopyIfExists", SkipIsoCopyIfExists);
    }
    #endregion
}
