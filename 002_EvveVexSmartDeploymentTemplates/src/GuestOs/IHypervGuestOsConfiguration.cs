using System;
using EvveVex.SmartDeployment.Templates.Config;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    /// <summary>
    /// Represents HyperV specific Guest OS configuration (this product may feature the same API through it's UI).
    /// </summary>
    public interface IHypervGuestOsConfiguration : IGuestOsConfiguration<XmlTemplate.HypervXmlConfigurationTemplate>
    {
        /// <summary>
        /// Gets or sets the kind of source to query server/node list from.
        /// </summary>
        HypervGuestOsConfigurationDataSourceType DataSourceType { get; set; }

        /// <summary>
        /// Connection details to HyperV cluster to query server/node list from.
        /// </summary>
        StorableConnectionData ClusterConnection { get; set; }

        /// <summary>
        /// Gets or sets path to SMP installation package.
        /// </summary>
        string SmpInstallerPath { get; set; }

        /// <summary>
        /// Gets or sets SMP installation package version.
        /// </summary>
        Version SmpInstallerVersion { get; set; }

        /// <summary>
        /// Gets or sets path to WIk installation package.
        /// </summary>
        string WikInstallerPath { get; set; }

        /// <summary>
        /// Gets or sets WIK installation package version.
        /// </summary>
        Version WikInstallerVersion { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether MPIO is enabled
        /// </summary>
        bool EnableMpio { get; set; }
    }
}
