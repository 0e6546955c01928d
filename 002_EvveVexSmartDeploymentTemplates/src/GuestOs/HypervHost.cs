/*
 * Hypervisor inventory item keyed by the given name that also carries a system drive and two
 * default paths.
 */
namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public class HypervHost : Hypervisor
    {
        public HypervHost(string name) : base(name)
        {
        }

        public string SystemDrive { get; set; }
        public string DefaultExternalDataRoot { get; set; }
        public string DefaultVirtualHardDiskPath { get; set; }
    }
}
