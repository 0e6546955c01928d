/*
 * Data for a network adapter on one hypervisor: device id; bound, preconfigured and active flags;
 * the id of its network bridge; and its system name.
 */
namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS
{
    public class ProxmoxPhysicalAdapter : HypervisorElement
    {
        public ProxmoxPhysicalAdapter(string hypervisorId, string id) : base(hypervisorId, id)
        {
        }

        public string DeviceId { get; set; }

        public bool IsBound { get; set; }

        public bool IsPreconfigured { get; set; }

        public bool IsActive { get; set; }

        public string NetworkBridgeId { get; set; }

        public string SystemName { get; set; }
    }
}
