using System;
using System.Linq;
using System.Net;
using System.Text;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    /// <summary>
    /// Contains guest OS configuration of a custom port.
    /// </summary>
    public class CustomPortConfiguration : HypervisorElementConfiguration
    {
        /// <summary>
        /// The name of the network the port connects to.
        /// </summary>
        public string NetworkName { get; set; }

        /// <summary>
        /// Index of NIC group, if creating a NIC team.
        /// </summary>
        public int GroupIndex { get; set; }

        /// <summary>
        /// ID of virtual port.
        /// </summary>
        public string VirtualPortId { get; set; }

        /// <summary>
        /// The IP address to assign to the port.
        /// </summary>
        public IPAddress IpAddress { get; set; }

        /// <summary>
        /// CIDR value. This should match the CIDR of the network you are deploying the port onto.
        /// </summary>
        public byte Cidr { get; set; }

        /// <summary>
        /// Default gateway address. You should normally specify a default gateway.
        /// </summary>
        public IPAddress DefaultGateway { get; set; }

        /// <summary>
        /// Array of DNS servers to associate with the port.
        /// </summary>
        public IPAddress[] DnsServers { get; set; }

        /// <summary>
        /// Weight of port when TCP bandwidth balancing is enabled.
        /// </summary>
        public Int64 BandwidthWeight { get; set; }

        /// <inheritdoc/>
        public override bool Restore(string name, string value)
        {
            // Base settings are tried first. A base name that matches one here is taken by the
            // base and never reaches this switch.
            if (base.Restore(name, value))
                return true;

            switch (name)
            {
                case nameof(NetworkName):
                    NetworkName = RestoreString(value);
                    break;

                case nameof(GroupIndex):
                    GroupIndex = RestoreValue<Int32>(value);
                    break;

                case nameof(VirtualPortId):
                    VirtualPortId = RestoreString(value);
                    break;

                case nameof(IpAddress):
                    // IPAddress.Parse throws on malformed text instead of returning false. A bad
                    // address aborts the restore instead of being skipped as an unknown name.
                    IpAddress = IPAddress.Parse(RestoreString(value));
                    break;

                case nameof(Cidr):
                    // RestoreValue<byte> limits the prefix length to 0-255. It is not checked
                    // against the address family.
                    Cidr = RestoreValue<byte>(value);
                    break;

                case nameof(DefaultGateway):
                    DefaultGateway = IPAddress.Parse(RestoreString(value));
                    break;

                case nameof(DnsServers):
                    // Store joins the addresses with ", ", so each item is trimmed before parsing.
                    // An empty stored list gives an empty array.
                    DnsServers = RestoreString(value).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(item => IPAddress.Parse(item.Trim())).ToArray();
                    break;

                case nameof(BandwidthWeight):
                    BandwidthWeight = RestoreValue<Int64>(value);
                    break;

                // Returning false tells the caller the name belongs to neither this class nor its
                // base.
                default:
                    return false;
            }

            return true;
        }

        /// <inheritdoc/>
        public override void Store(StringBuilder storage)
        {
            // Base entries are written first, then one entry per property using the property name
            // as the key. Restore matches on these same names.
            base.Store(storage);
            StoreString(storage, nameof(NetworkName), NetworkName);
            StoreValue(storage, nameof(GroupIndex), GroupIndex);
            StoreString(storage, nameof(VirtualPortId), VirtualPortId);
            // Null addresses are written nowhere, so after a round trip a missing entry leaves the
            // property at its current value, normally null.
            if (IpAddress != null)
                StoreString(storage, nameof(IpAddress), IpAddress.ToString());
            StoreValue(storage, nameof(Cidr), Cidr);
            if (DefaultGateway != null)
                StoreString(storage, nameof(DefaultGateway), DefaultGateway.ToString());
            if (DnsServers != null)
                StoreString(storage, nameof(DnsServers), String.Join(", ", DnsServers.Select(dns => dns.ToString())));
            StoreValue(storage, nameof(BandwidthWeight), BandwidthWeight);
        }
    }
}
