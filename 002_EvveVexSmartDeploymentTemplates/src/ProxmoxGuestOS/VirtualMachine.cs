/*
 * A virtual machine on one hypervisor, with a numeric VMId beside its string Id.
 */
namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS
{
    public class VirtualMachine : HypervisorElement
    {
        public long VMId { get; set; }

        public VirtualMachine(string hypervisorId, string id) : base(hypervisorId, id)
        {
        }
    }
}
