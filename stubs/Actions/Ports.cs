// Stand-in: the actions library's host storage ports (iSCSI-capable Ethernet adapters and Fibre
// Channel ports) and an adapter's IP settings.
using System;
using System.Net;
using EvveVex.Integrations.Common.Net;

namespace EvveVex.SmartDeployment.Actions
{
    /// <summary>
    /// A storage port of a host.
    /// </summary>
    public interface IHostPort
    {
        string Name { get; }
    }

    /// <summary>
    /// The IP settings of an adapter. An adapter with no address set gets its address over DHCP.
    /// </summary>
    public class iSCSIPortConfig
    {
        public iSCSIPortConfig(long interfaceIndex, bool isVmwarePort, IPAddress[] ipAddress, IPAddress[] ipSubnet, IPAddress[] defaultGateway, IPAddress[] dnsServer)
        {
            InterfaceIndex = interfaceIndex;
            IsVmwarePort = isVmwarePort;
            IpAddress = ipAddress ?? new IPAddress[0];
            IpSubnet = ipSubnet ?? new IPAddress[0];
            DefaultGateway = defaultGateway ?? new IPAddress[0];
            DnsServer = dnsServer ?? new IPAddress[0];
        }

        public long InterfaceIndex { get; }

        public bool IsVmwarePort { get; }

        public IPAddress[] IpAddress { get; }

        public IPAddress[] IpSubnet { get; }

        public IPAddress[] DefaultGateway { get; }

        public IPAddress[] DnsServer { get; }

        /// <summary>True when no static address is set.</summary>
        public bool DhcpEnabled => IpAddress.Length == 0;
    }

    /// <summary>
    /// An Ethernet adapter usable as an iSCSI port: its current settings (Config) and the IPv4
    /// settings stored for it (__RegIPv4Config).
    /// </summary>
    public class iSCSIPort : IHostPort
    {
        public iSCSIPort(string name, string description, string deviceId, long speed, string macAddress, iSCSIPortConfig config, iSCSIPortConfig regIPv4Config)
        {
            Name = name;
            Description = description;
            DeviceId = deviceId;
            Speed = speed;
            MacAddress = macAddress;
            Config = config;
            __RegIPv4Config = regIPv4Config;
        }

        public string Name { get; }

        public string Description { get; }

        public string DeviceId { get; }

        public long Speed { get; }

        public string MacAddress { get; }

        /// <summary>
        /// The name the port is known by on an EvveVex server: "MAC:" and its MAC address in pairs
        /// joined by '-'; the MAC address as given when it is not one.
        /// </summary>
        public string __PhysicalName
        {
            get
            {
                try
                {
                    return MacAddress.ToPrefixHyphenString();
                }
                catch (FormatException)
                {
                    return MacAddress;
                }
            }
        }

        public iSCSIPortConfig Config { get; }

        public iSCSIPortConfig __RegIPv4Config { get; }
    }

    /// <summary>
    /// A Fibre Channel port, known by its port name (WWPN).
    /// </summary>
    public class FCPort : IHostPort
    {
        public FCPort(string name, string physicalName)
        {
            Name = name;
            __PhysicalName = physicalName;
        }

        public string Name { get; }

        public string __PhysicalName { get; }
    }
}
