/*
 * Data for one network bridge on a hypervisor: addressing; management, read-only, active and VLAN
 * flags; and its bridge ports as a single string. None of these values is validated here.
 */
namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS
{
    public class NetworkBridge : HypervisorElement
    {
        public NetworkBridge(string hypervisorId, string id) : base(hypervisorId, id)
        {
        }

        public bool IsManagement { get; set; }

        public string Address { get; set; }

        public string Netmask { get; set; }

        public string Gateway { get; set; }

        public bool IsReadOnly { get; set; }

        public bool IsActive { get; set; }

        public bool VlanAware { get; set; }

        public string BridgePorts { get; set; }
    }
}
