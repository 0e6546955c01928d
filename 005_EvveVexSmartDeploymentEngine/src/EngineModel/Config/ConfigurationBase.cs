/*
 * Holds the user's configuration for a template, with string constants used as summary labels. Of
 * its own state, only XmlConfigurationPath takes part in storing, and only when it is set. Restore
 * recognises just that one name and refuses any other by returning false. NewTemplate and
 * TemplateChoices are never written, so a restored configuration keeps whatever values those two
 * properties already had. GetString turns the stored pairs into text for the log, and GetSummary
 * gives an empty report unless a derived class overrides it.
 */
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model.Choices;

namespace EvveVex.SmartDeployment.Engine.Model.Config
{
    /// <summary>
    /// The configuration of a template: what the user enters, stored with the template. The
    /// constants are the labels of the summary items.
    /// </summary>
    public class ConfigurationBase : StorableContainer
    {
        /// <summary>
        /// These constants are display text only; this class never reads them, so changing a value
        /// changes a shown label but nothing that is stored.
        /// </summary>
        public const string CACHE_SIZE = "Cache size";
        public const string CLUSTER_NAME = "Cluster name";
        public const string CONSOLE_HOSTS = "Console hosts";
        public const string DATA_DEDUP = "Data dedup";
        public const string DHCP = "DHCP";
        public const string DNS_SERVER = "DNS server";
        public const string EVVEVEX_INSTALLER = "EvveVex installer";
        public const string EVVEVEX_SERVER = "EvveVex server";
        public const string GATEWAY = "Gateway";
        public const string IP_ADDRESS = "IP address";
        public const string ISCSI_AUTO_LOGIN = "iSCSI auto login";
        public const string MPIO = "MPIO";
        public const string NETWORK_ADAPTER = "Network adapter";
        public const string NFS_SHARE_DEDUP = "NFS share dedup";
        public const string NFS_SHARE_NAME = "NFS share name";
        public const string NFS_SHARE_SIZE = "NFS share size";
        public const string PORT_ROLE_CONFIGURATION = "Port role configuration";
        public const string RESTART = "Restart";
        public const string SERVERGROUP = "Server group";
        public const string SERVERGROUPS = "Server groups";
        public const string SERVER_NAME_FOR_NFS = "Server name for NFS";
        public const string SERVER_NAME_FOR_SMB = "Server name for SMB";
        public const string SET_DCSADMIN_PASSWORD = "Set DcsAdmin password";
        public const string SKIPPED_EVVEVEX_SERVERS = "Skipped EvveVex servers";
        public const string SMB_SHARE_DEDUP = "SMB share dedup";
        public const string SMB_SHARE_NAME = "SMB share name";
        public const string SMB_SHARE_SIZE = "SMB share size";
        public const string SMP_FOLDER = "SMP folder";
        public const string SMP_HOST_NAME = "SMP host name";
        public const string SMP_HOST_NAMES = "SMP host names";
        public const string SMP_INSTALLER = "SMP installer";
        public const string SUBNET_MASK = "Subnet mask";
        public const string VASA_EXISTING_HOST_NAME = "VASA existing host name";
        public const string VASA_HOST_NAME = "VASA host name";
        public const string VASA_HOST_NAMES = "VASA host names";
        public const string VASA_HOST_USER = "VASA host user";
        public const string VASA_INSTALLER = "VASA installer";
        public const string VASA_INSTALLER_VERSION = "VASA installer version";
        public const string VASA_PORT = "VASA port";
        public const string VCENTER = "vCenter";
        public const string VCENTER_USER = "vCenter user";
        public const string VCENTERPLUGIN_HOST_NAMES = "vCenter plug-in host names";
        public const string VCENTERPLUGIN_INSTALLER = "vCenter plug-in installer";
        public const string VCENTERPLUGIN_INSTALLER_VERSION = "vCenter plug-in installer version";
        public const string VIRTUALIZATION_ONLY = "Virtualization only";
        public const string VIRTUAL_DISK_NAME = "Virtual disk name";
        public const string VIRTUAL_DISK_SIZE = "Virtual disk size";
        public const string VIRTUAL_MACHINE_GENERATION = "Virtual machine generation";
        public const string VIRTUAL_MACHINE_NAME = "Virtual machine name";
        public const string VIRTUAL_MACHINE_STORAGE_SIZE = "Virtual machine storage size";
        public const string VSS_HARDWARE_PROVIDER = "VSS hardware provider";
        public const string WIK_HOST = "WIK host";
        public const string WIK_INSTALLER = "WIK installer";

        /// <summary>
        /// The XML file the configuration was loaded from, if any.
        /// </summary>
        public string XmlConfigurationPath { get; set; }

        /// <summary>
        /// The template the engine loads next, when an action asks for a template change.
        /// </summary>
        public TemplateChoice NewTemplate { get; set; }

        /// <summary>
        /// The templates there are to choose from (given to the selection template).
        /// </summary>
        public TemplateChoices TemplateChoices { get; set; }

        /// <summary>
        /// Writes a single name/value pair, named by nameof so that Restore can match it; derived
        /// classes override this to add their own fields.
        /// </summary>
        public override void Store(StringBuilder storage)
        {
            // A null path is left out of storage entirely, so restoring a fresh configuration
            // leaves the path null rather than setting it to some stored empty value.
            if (XmlConfigurationPath != null)
                StoreString(storage, nameof(XmlConfigurationPath), XmlConfigurationPath);
        }

        /// <summary>
        /// Gets one stored pair at a time and returns whether it took the pair.
        /// </summary>
        public override bool Restore(string name, string value)
        {
            // Any other name is refused with false and leaves this configuration unchanged.
            if (name != nameof(XmlConfigurationPath))
                return false;
            XmlConfigurationPath = RestoreString(value);
            return true;
        }

        /// <summary>
        /// The stored text of the configuration, for the log.
        /// </summary>
        public string GetString()
        {
            // This is the same GetPairs text that CloneableConfiguration restores into its copy,
            // so the log shows exactly what a clone would receive.
            return GetPairs(this);
        }

        /// <summary>
        /// The summary the wizard shows; the name picks one of several, empty for the main one.
        /// </summary>
        public virtual ConfigurationReport GetSummary(string summaryName)
        {
            // The base class ignores summaryName and returns a report with no items; a template
            // that shows a summary must override this.
            return new ConfigurationReport();
        }
    }
}
