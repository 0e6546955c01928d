/*
 * Data for a physical disk on one hypervisor: a GPT flag, a size and a link id, with no
 * validation.
 */
namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS
{
    public class PhysicalDiskDrive : HypervisorElement
    {
        public bool GptPartitioned { get; set; }

        public long Size { get; set; }

        public string Id_Link { get; set; }

        public PhysicalDiskDrive(string hypervisorId, string id) : base(hypervisorId, id)
        {
        }
    }
}
