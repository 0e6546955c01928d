using System.Net;
using System.Net.Sockets;

namespace EvveVex.Integrations.Common.Net
{
    /// <summary>
    /// Tests on addresses that the network settings use.
    /// </summary>
    public static class IPAddressExtensions
    {
        /// <summary>
        /// Whether the address is an IPv4 one (null is not).
        /// </summary>
        public static bool IsIpv4(this IPAddress address)
        {
            return address != null && address.AddressFamily == AddressFamily.InterNetwork;
        }
    }
}
