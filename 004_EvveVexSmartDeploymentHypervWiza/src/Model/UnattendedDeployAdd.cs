/*
 * Holds the settings of an unattended deployment run: a credential, two passwords, and a cluster
 * address or a list of hypervisors. It also holds the scenario, the data source type, the initial
 * connection host, the Windows type and version, an optional XML configuration path and a name
 * lookup flag, with no behaviour of its own.
 */
using System.Net;
using System.Security;
using EvveVex.SmartDeployment.Templates.GuestOs;
using EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate;
using EvveVex.SmartDeployment.Actions.GuestOs;

namespace EvveVex.SmartDeployment.HypervWizard.Model
{
    public class UnattendedDeployAdd : UnattendedBase
    {
        public NetworkCredential Credential { get; set; }
        public SecureString DcsAdminPassword { get; set; }
        public SecureString AdministratorPassword { get; set; }
        public string ClusterAddress { get; set; }
        public bool NsLookupSuppress { get; set; }

        public HostConfiguration[] Hypervisors { get; set; }
        public HypervGuestOsConfigurationDataSourceType DataSourceType { get; set; }
        public HypervGuestOsConfigurationScenario Scenario { get; set; }

        public string InitialConnectionHost { get; set; }
        public KnownWindowsVersion WindowsVersion { get; set; }
        public OperatingSystemType WinType { get; set; }
        public string XmlConfigurationPath { get; set; }
    }
}
