/*
 * Storage data for one hypervisor with total, available and used sizes, which are not checked
 * against each other. The VM-disk and ISO subclasses add nothing but their type, so GetItems<T>
 * can tell them apart.
 */
namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS
{
    public class StorageDrive : HypervisorElement
    {
        public long TotalSize { get; set; }

        public long AvailableSize { get; set; }

        public long UsedSize { get; set; }

        public StorageDrive(string hypervisorId, string id) : base(hypervisorId, id)
        {
        }
    }

    public class VMDiskStorageDrive : StorageDrive
    {
        public VMDiskStorageDrive(string hypervisorId, string id) : base(hypervisorId, id)
        {
        }
    }

    public class ISODiskStorageDrive : StorageDrive
    {
        public ISODiskStorageDrive(string hypervisorId, string id) : base(hypervisorId, id)
        {
        }
    }
}
