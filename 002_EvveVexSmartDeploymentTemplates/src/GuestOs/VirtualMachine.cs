/*
 * Virtual machine inventory item keyed by hypervisor id and VM id.
 */
namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public class VirtualMachine : HypervisorElement
    {
         public VirtualMachine(string hypervisorId, string id) : base(hypervisorId, id)
         {
         }
    }
}
