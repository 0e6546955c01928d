using System;
using System.Net.NetworkInformation;
using System.Security.Principal;

namespace EvveVex.SmartDeployment.Engine.Common.Helpers
{
    /// <summary>
    /// Facts about the machine the deployment runs on.
    /// </summary>
    public static class Machine
    {
        /// <summary>
        /// The fully qualified name of this machine: its host name, followed by its DNS domain when
        /// it has one ("node1.corp.local", or "node1" outside a domain).
        /// </summary>
        public static string FQDN
        {
            get
            {
                var properties = IPGlobalProperties.GetIPGlobalProperties();
                var hostName = properties.HostName;
                var domain = properties.DomainName;
                if (string.IsNullOrEmpty(domain) || hostName.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase))
                    return hostName;
                return hostName + "." + domain;
            }
        }

        /// <summary>
        /// Whether the user running the deployment is a member of the Domain Admins group of the
        /// user's own domain. A local account, or a system other than Windows, never is.
        /// </summary>
        public static bool IsDomainAdmin
        {
            get
            {
                if (!OperatingSystem.IsWindows())
                    return false;
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    var domainSid = identity.User?.AccountDomainSid;
                    if (domainSid == null)
                        return false;
                    var domainAdmins = new SecurityIdentifier(WellKnownSidType.AccountDomainAdminsSid, domainSid);
                    return new WindowsPrincipal(identity).IsInRole(domainAdmins);
                }
            }
        }

        /// <summary>
        /// Whether the host (a name or an address) answers one ping within the timeout. A name that
        /// does not resolve, or any other error, counts as no answer.
        /// </summary>
        public static bool CanPing(string host, int timeout = 1000)
        {
            if (string.IsNullOrWhiteSpace(host))
                return false;
            try
            {
                using (var ping = new Ping())
                {
                    return ping.Send(host, timeout).Status == IPStatus.Success;
                }
            }
            catch (PingException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }
}
