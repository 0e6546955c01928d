/*
 * Inventory item for a physical network adapter on a host. Its key is hypervisor id plus adapter
 * id, and it carries addresses, binding flags and the switch and system names.
 */
using System.Net;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public class PhysicalAdapter : HypervisorElement
    {
        public PhysicalAdapter(string hypervisorId, string id) : base(hypervisorId, id)
        {
        }

        public string DeviceId { get; set; }
        public string MacAddress { get; set; }
        /// <summary>
        /// An array, so one adapter can list several IPv4 addresses or none.
        /// </summary>
        public IPAddress[] IpAddressesV4 { get; set; }
        public bool IsPreconfigured { get; set; }
        public bool IsClusterRole { get; set; }
        public bool IsBound { get; set; }
        public string VirtualSwitchId { get; set; }
        public string SystemName { get; set; }
    }
}
