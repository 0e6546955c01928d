/*
 * Settings for an unattended update run: one host name, a credential, the DcsAdmin password, and
 * two unsigned wait delays whose unit is not stated.
 */
using System.Net;
using System.Security;

namespace EvveVex.SmartDeployment.HypervWizard.Model
{
    public class UnattendedUpdate : UnattendedBase
    {
        public string HostName { get; set; }
        public NetworkCredential Credential { get; set; }
        public SecureString DcsAdminPassword { get; set; }
        public uint WaitHostsDelay { get; set; }
        public uint WaitVirtualDisksDelay { get; set; }
    }
}
