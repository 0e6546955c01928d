using EvveVex.SmartDeployment.Templates.Config;

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS
{
    /// <summary>
    /// Represents Proxmox specific Guest OS configuration (this product may feature the same API through it's UI).
    /// </summary>
    public interface IProxmoxGuestOsConfiguration : IGuestOsConfiguration<XmlTemplate.ProxmoxXmlConfigurationTemplate>
    {
        /// <summary>
        /// Connection details to Proxmox cluster to query server/node list from.
        /// </summary>
        StorableConnectionData ClusterConnection { get; set; }
    }
}
