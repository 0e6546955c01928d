// Stand-in: the network adapters and iSCSI sessions of an estate machine.
using System.Collections.Generic;
using System.Net;

namespace EvveVex.SmartDeployment.Stubs.Estate
{
    /// <summary>
    /// A network adapter (physical NIC, Fibre Channel HBA port, or virtual adapter) and its IP settings.
    /// </summary>
    public class EstateNetworkAdapter
    {
        public string Name { get; set; }

        public string Description { get; set; }

        /// <summary>The PnP device id (or WWPN of a Fibre Channel port).</summary>
        public string DeviceId { get; set; }

        /// <summary>MAC address as Windows writes it (00-15-5D-01-02-03).</summary>
        public string MacAddress { get; set; }

        /// <summary>Whether this is a Fibre Channel port rather than an Ethernet adapter.</summary>
        public bool IsFibreChannel { get; set; }

        /// <summary>Whether the link is up.</summary>
        public bool IsUp { get; set; } = true;

        /// <summary>Link speed in bits per second.</summary>
        public long Speed { get; set; } = 10_000_000_000;

        public bool DhcpEnabled { get; set; }

        public List<IPAddress> Addresses { get; } = new List<IPAddress>();

        public List<IPAddress> SubnetMasks { get; } = new List<IPAddress>();

        public List<IPAddress> Gateways { get; } = new List<IPAddress>();

        public List<IPAddress> DnsServers { get; } = new List<IPAddress>();
    }

    /// <summary>
    /// An iSCSI session from the machine's initiator to a target.
    /// </summary>
    public class EstateIscsiSession
    {
        public string TargetName { get; set; }

        /// <summary>The target portal address (host or IP).</summary>
        public string TargetPortal { get; set; }

        public string InitiatorName { get; set; }

        /// <summary>Whether the session is restored after a reboot.</summary>
        public bool IsPersistent { get; set; }
    }
}
