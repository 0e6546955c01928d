using System;
using System.IO;
using System.Linq;
using System.Net;
using EvveVex.Integrations.Common.Net;
using Xunit;
using IPNetwork = EvveVex.Integrations.Common.Net.IPNetwork;

namespace EvveVex.SmartDeployment.Tests.Common
{
    public class NetTests
    {
        [Fact]
        public void UsableAddressesLeaveOutNetworkAndBroadcast()
        {
            var network = new IPNetwork(IPAddress.Parse("127.5.0.6"), 29);

            Assert.Equal(IPAddress.Parse("127.5.0.0"), network.Network);
            Assert.Equal(Enumerable.Range(1, 6).Select(i => IPAddress.Parse($"127.5.0.{i}")), network.GetUsableIPAddresses(network.Network));
            // The argument is a start address: starting at .5 leaves only .5 and .6.
            Assert.Equal(new[] { IPAddress.Parse("127.5.0.5"), IPAddress.Parse("127.5.0.6") }, network.GetUsableIPAddresses(IPAddress.Parse("127.5.0.5")));
            // A /31 holds two addresses and drops neither as network or broadcast, so both are
            // usable.
            Assert.Equal(new[] { IPAddress.Parse("127.5.0.0"), IPAddress.Parse("127.5.0.1") }, new IPNetwork(IPAddress.Parse("127.5.0.0"), 31).GetUsableIPAddresses(IPAddress.Parse("127.5.0.0")));
        }

        [Fact]
        public void ContainsTellsUsableAddressesFromTheEdges()
        {
            var network = new IPNetwork(IPAddress.Parse("127.8.0.0"), 24);

            Assert.True(network.Contains(IPAddress.Parse("127.8.0.255")));
            // With the second argument set, only usable addresses match: .255 (broadcast) and .0
            // (network) fail, while .1 passes.
            Assert.False(network.Contains(IPAddress.Parse("127.8.0.255"), true));
            Assert.False(network.Contains(IPAddress.Parse("127.8.0.0"), true));
            Assert.True(network.Contains(IPAddress.Parse("127.8.0.1"), true));
            Assert.False(network.Contains(IPAddress.Parse("127.8.1.1")));
            // An IPv6 address is simply outside an IPv4 network rather than an error.
            Assert.False(network.Contains(IPAddress.IPv6Loopback));
        }

        [Fact]
        public void NetworksOverlapWhenOneHoldsTheOther()
        {
            var wide = new IPNetwork(IPAddress.Parse("127.16.0.0"), 16);

            Assert.True(wide.Overlap(new IPNetwork(IPAddress.Parse("127.16.9.0"), 24)));
            Assert.True(new IPNetwork(IPAddress.Parse("127.16.9.0"), 24).Overlap(wide));
            Assert.False(wide.Overlap(new IPNetwork(IPAddress.Parse("127.17.0.0"), 24)));
        }

        [Fact]
        public void PrefixLengthGivesTheNetmask()
        {
            Assert.Equal(IPAddress.Parse("255.255.255.0"), IPNetwork.ToNetmask(24));
            // Twenty leading ones are 8 + 8 + 4 bits, so the third octet is 11110000, that is 240.
            Assert.Equal(IPAddress.Parse("255.255.240.0"), IPNetwork.ToNetmask(20));
            Assert.Equal(IPAddress.Parse("0.0.0.0"), IPNetwork.ToNetmask(0));
            // Prefix lengths run from 0 to 32.
            Assert.Throws<ArgumentOutOfRangeException>(() => IPNetwork.ToNetmask(33));
        }

        [Fact]
        public void NetworkNeedsAnIpv4Address()
        {
            // A null address throws ArgumentNullException, while an IPv6 one throws
            // ArgumentException.
            Assert.Throws<ArgumentNullException>(() => new IPNetwork(null, 24));
            Assert.Throws<ArgumentException>(() => new IPNetwork(IPAddress.IPv6Loopback, 24));
        }

        [Fact]
        public void MacAddressesAreWrittenInTheFormsTheDeploymentsUse()
        {
            // Twelve hex digits are grouped in pairs with the given separator and upper-cased.
            Assert.Equal("00-15-5D-0A-0B-0C", "00155d0a0b0c".ToFormattedString('-'));
            // Colon-separated input comes out hyphenated behind a MAC: prefix; ToPrefixMacString
            // goes the other way, from hyphens to colons.
            Assert.Equal("MAC:BC-24-11-01-02-03", "BC:24:11:01:02:03".ToPrefixHyphenString());
            Assert.Equal("MAC:00:15:5D:0A:0B:0C", MacAddress.ToPrefixMacString("00-15-5D-0A-0B-0C"));
        }

        [Theory]
        [InlineData("00155D0A0B")]
        [InlineData("00155D0A0B0G")]
        [InlineData(null)]
        public void TextThatIsNoMacAddressIsRefused(string text)
        {
            // Ten digits, a non-hex G or null each throw FormatException.
            Assert.Throws<FormatException>(() => text.ToFormattedString('-'));
        }

        [Fact]
        public void ChecksumIsTheMd5OfTheFileContent()
        {
            // GetTempFileName creates the file; finally deletes it even if the assertion fails.
            var path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "abc");
                // The digest is compared as 32 uppercase hex digits.
                Assert.Equal("900150983CD24FB0D6963F7D28E17F72", IOService.GetMd5Cheksum(path));
            }
            finally
            {
                File.Delete(path);
            }
            // Once the file is deleted, the same path throws FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => IOService.GetMd5Cheksum(path));
        }
    }
}
