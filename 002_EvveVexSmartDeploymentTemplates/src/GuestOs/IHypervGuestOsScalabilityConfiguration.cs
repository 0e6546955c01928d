using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    /// <summary>
    /// Represents HyperV specific Guest OS scalability configuration.
    /// </summary>
    public interface IHypervGuestOsScalabilityConfiguration : IHypervGuestOsConfiguration
    {
        /// <summary>
        /// Carries initial data source connection settings
        /// </summary>
        StorableConnectionData InitialConnection { get; set; }
        
        /// <summary>
        /// Gets or sets the HyperV Guest OS deployment specific configuration (exclusively produced by deployment automation template).
        /// </summary>
        IHypervGuestOsDeploymentConfiguration DiscoveredConfiguration { get; set; }
    }
}
