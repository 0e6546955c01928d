/*
 * Checks the Integrations.Common.Core extensions. One test converts text to a read-only
 * SecureString and back, including empty and null input. The other maps a local file path to the
 * admin share of a named host.
 */
using System;
using EvveVex.Integrations.Common.Core;
using Xunit;

namespace EvveVex.SmartDeployment.Tests.Common
{
    public class CoreTests
    {
        [Fact]
        public void SecureStringGivesBackItsText()
        {
            var secure = "Pa$$ w0rd ünï".ToSecureString();

            Assert.True(secure.IsReadOnly());
            Assert.Equal("Pa$$ w0rd ünï", secure.ToUnsecureString());
            Assert.Equal(string.Empty, string.Empty.ToSecureString().ToUnsecureString());
            // Null converts to null rather than throwing.
            Assert.Null(((string)null).ToSecureString());
        }

        [Fact]
        public void LocalPathIsReachedThroughTheHostsAdminShare()
        {
            var share = new Uri(@"c:\Program Files\EvveVex\x.config").ToAdminShare("srv1");

            Assert.Equal(@"\\srv1\C$\Program Files\EvveVex\x.config", share.LocalPath);
            // A path that is already a UNC path is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => new Uri(@"\\other\share\x.config").ToAdminShare("srv1"));
        }
    }
}
