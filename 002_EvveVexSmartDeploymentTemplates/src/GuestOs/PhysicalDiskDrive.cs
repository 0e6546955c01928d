/*
 * Disk drive inventory item on a host, keyed by hypervisor id and drive id.
 */
namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public class PhysicalDiskDrive : HypervisorElement
    {
        public PhysicalDiskDrive(string hypervisorId, string id) : base(hypervisorId, id)
        {
        }
    }
}
