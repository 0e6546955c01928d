// Stand-in: the IP settings of a host's network adapter as its management connection reports them
// (the adapter, its addresses with their prefix lengths, DHCP, DNS servers and gateways), read
// from an adapter of the estate machine.
using System.Linq;
using System.Net;
using System.Net.Sockets;
using EvveVex.Integrations.Common.Management.root.standardcimv2;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.Integrations.Common.Management
{
    /// <summary>
    /// The IP settings of one network adapter.
    /// </summary>
    public class NetIpConfiguration
    {
        /// <summary>The adapter.</summary>
        public MSFT_NetAdapter Adapter { get; set; }

        /// <summary>The adapter's unicast addresses.</summary>
        public NetIpAddress[] IpAddresses { get; set; }

        /// <summary>The adapter's IPv4 settings; null when IPv4 is not bound (no IPv4 address and no DHCP).</summary>
        public NetIpInterface Ipv4Interface { get; set; }

        public IPAddress[] DnsServers { get; set; }

        public IPAddress[] DefaultGateways { get; set; }

        /// <summary>The settings of an estate adapter (the prefix length of an address from its subnet mask, else 32 or 128).</summary>
        internal static NetIpConfiguration From(EstateNetworkAdapter adapter)
        {
            var addresses = adapter.Addresses.Select((address, index) => new NetIpAddress
            {
                IpAddress = address,
                PrefixLength = index < adapter.SubnetMasks.Count
                    ? (byte)adapter.SubnetMasks[index].GetAddressBytes().Sum(b => System.Numerics.BitOperations.PopCount(b))
                    : (byte)(address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128)
            }).ToArray();
            return new NetIpConfiguration
            {
                Adapter = MSFT_NetAdapter.From(adapter),
                IpAddresses = addresses,
                Ipv4Interface = adapter.DhcpEnabled || addresses.Any(a => a.IsIpv4) ? new NetIpInterface { Dhcp = adapter.DhcpEnabled } : null,
                DnsServers = adapter.DnsServers.ToArray(),
                DefaultGateways = adapter.Gateways.ToArray()
            };
        }
    }

    /// <summary>
    /// A unicast address of an adapter and the prefix length of its network.
    /// </summary>
    public class NetIpAddress
    {
        public IPAddress IpAddress { get; set; }

        public byte PrefixLength { get; set; }

        /// <summary>Whether it is an IPv4 address.</summary>
        public bool IsIpv4 => IpAddress?.AddressFamily == AddressFamily.InterNetwork;
    }

    /// <summary>
    /// The settings of one IP version on an adapter.
    /// </summary>
    public class NetIpInterface
    {
        /// <summary>Whether the address comes from DHCP.</summary>
        public bool Dhcp { get; set; }
    }
}

namespace EvveVex.Integrations.Common.Management.root.standardcimv2
{
    using EvveVex.SmartDeployment.Stubs.Estate;

    /// <summary>
    /// Which settings of an adapter are read: those in use now or those kept for the next start.
    /// </summary>
    public enum NetPolicyStore
    {
        ActiveStore,
        PersistentStore
    }

    /// <summary>
    /// Whether an adapter's link is up.
    /// </summary>
    public enum InterfaceOperationalStatus
    {
        Up = 1,
        Down = 2
    }

    /// <summary>
    /// A network adapter of a host.
    /// </summary>
    public class MSFT_NetAdapter
    {
        /// <summary>The connection name ("Ethernet 2").</summary>
        public string Name { get; set; }

        /// <summary>The device id of the adapter.</summary>
        public string DeviceId { get; set; }

        /// <summary>The MAC address as twelve upper-case hex digits without separators.</summary>
        public string MacAddress { get; set; }

        public InterfaceOperationalStatus InterfaceOperationalStatus { get; set; }

        /// <summary>The adapter as the host reports an estate adapter.</summary>
        internal static MSFT_NetAdapter From(EstateNetworkAdapter adapter)
        {
            return new MSFT_NetAdapter
            {
                Name = adapter.Name,
                DeviceId = adapter.DeviceId,
                MacAddress = new string((adapter.MacAddress ?? string.Empty).Where(System.Uri.IsHexDigit).ToArray()).ToUpperInvariant(),
                InterfaceOperationalStatus = adapter.IsUp ? InterfaceOperationalStatus.Up : InterfaceOperationalStatus.Down
            };
        }
    }
}
