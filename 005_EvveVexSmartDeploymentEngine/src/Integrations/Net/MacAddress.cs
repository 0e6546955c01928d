using System;
using System.Linq;

namespace EvveVex.Integrations.Common.Net
{
    /// <summary>
    /// Writes a MAC address in the forms the deployments need. The address may come bare
    /// ("00155D010203", as Hyper-V reports it) or split by ':', '-' or '.' ("BC:24:11:01:02:03");
    /// it must hold exactly 12 hexadecimal digits, else FormatException. Digits are written in
    /// upper case. A storage server names an iSCSI port it owns by its MAC behind the prefix "MAC:".
    /// </summary>
    public static class MacAddress
    {
        private const string PhysicalNamePrefix = "MAC:";

        /// <summary>
        /// The 12 digits in pairs joined by the separator, e.g. '-' gives "00-15-5D-01-02-03".
        /// </summary>
        public static string ToFormattedString(this string macAddress, char separator)
        {
            var digits = Digits(macAddress);
            return string.Join(separator.ToString(), Enumerable.Range(0, 6).Select(i => digits.Substring(i * 2, 2)));
        }

        /// <summary>
        /// The port name with the pairs joined by '-': "MAC:00-15-5D-01-02-03".
        /// </summary>
        public static string ToPrefixHyphenString(this string macAddress)
        {
            return PhysicalNamePrefix + macAddress.ToFormattedString('-');
        }

        /// <summary>
        /// The port name with the pairs joined by ':': "MAC:BC:24:11:01:02:03".
        /// </summary>
        public static string ToPrefixMacString(this string macAddress)
        {
            return PhysicalNamePrefix + macAddress.ToFormattedString(':');
        }

        private static string Digits(string macAddress)
        {
            var digits = new string((macAddress ?? string.Empty).Where(c => c != ':' && c != '-' && c != '.').ToArray()).ToUpperInvariant();
            if (digits.Length != 12 || !digits.All(Uri.IsHexDigit))
                throw new FormatException($"'{macAddress}' is not a MAC address.");
            return digits;
        }
    }
}
