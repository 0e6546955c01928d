/*
 * Virtual switch inventory item on a host, keyed by hypervisor id and switch id, with a bandwidth
 * reservation mode.
 */
using EvveVex.Integrations.Common.Management;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public class VirtualSwitch : HypervisorElement
    {
        public VirtualSwitch(string hypervisorId, string id) : base(hypervisorId, id)
        {
        }

        public BandwidthReservationMode BandwidthReservationMode { get; set; }
    }
}
