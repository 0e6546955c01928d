using System.Security;
using EvveVex.SmartDeployment.Actions.GuestOs;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    /// <summary>
    /// Represents GuestOS configuration.
    /// </summary>
    /// <typeparam name="TXmlConfiguration">XML template type.</typeparam>
    public interface IGuestOsConfiguration<TXmlConfiguration> :
        IProductSpecificConfiguration,
        ITelemetryConfiguration,
        IWithValidation
        where TXmlConfiguration: XmlConfigurationTemplate, new()
    {
        /// <summary>
        /// Minimal XML schema version string supported by current implementation of GuestOS Actions Plug-in.
        /// </summary>
        System.Version MinXmlSchemaVersion { get; }

        /// <summary>
        /// Connection details to existing server group to connect to as part of GuestOS deployment.
        /// </summary>
        StorableConnectionData ServerGroupConnection { get; set; }

        /// <summary>
        /// Virtual infrastructure inventory.
        /// Consists of collection of hypervisors, i.e. physical hosts with installed HyperV role.
        /// </summary>
        Inventory Inventory { get; set; }

        /// <summary>
        /// Gets or sets the XML templated configuration.
        /// </summary>
        /// <value>
        /// The XML configuration.
        /// </value>
        TXmlConfiguration XmlConfiguration { get; set; }

        /// <summary>
        /// Gets or sets the XML configuration schema file names.
        /// The files are packed into the template pack.
        /// </summary>
        /// <value>
        /// The XML configuration schemas.
        /// </value>
        string[] XmlConfigurationSchemas { get; set; }

        /// <summary>
        /// Gets or sets the XML template path.
        /// </summary>
        /// <value>
        /// The XML configuration path.
        /// </value>
        string XmlConfigurationPath { get; set; }

        /// <summary>
        /// Gets or sets common preset for GuestOS virtual machine names.
        /// </summary>
        string Prefix { get; set; }

        /// <summary>
        /// Current and preferred CPU counts are kept in separate properties.
        /// </summary>
        int CpuCount { get; set; }

        int PreferredCpuCount { get; set; }

        /// <summary>
        /// RAM is given in megabytes, while the disk sizes below are given in bytes as unsigned
        /// values.
        /// </summary>
        int RamSizeMb { get; set; }

        int PreferredRamSize { get; set; }

        ulong DiskMaxSizeBytes { get; set; }

        ulong PreferredDiskSize { get; set; }

        /// <summary>
        /// Guest OS VM Timezone
        /// </summary>
        string TimeZoneId { get; set; }

        /// <summary>
        /// Guest OS VM Language
        /// </summary>
        string LanguagePackTag { get; set; }

        /// <summary>
        /// Guest OS Administrator username.
        /// </summary>
        string AdministratorName { get; set; }

        /// <summary>
        /// Guest OS Administrator password.
        /// </summary>
        SecureString AdministratorPassword { get; set; }

        /// <summary>
        /// SANsymphony Administrator password.
        /// </summary>
        SecureString DcsAdminPassword { get; set; }

        /// <summary>
        /// SANsymphony product license key.
        /// </summary>
        string LicenseKey { get; set; }

        /// <summary>
        /// Full path to Windows user account provisioning .ISO package (SYSPREP or cloudInit).
        /// </summary>
        string SysprepIsoPath { get; set; }

        /// <summary>
        /// Windows OS version in images to deploy into the VM.
        /// </summary>
        KnownWindowsVersion WindowsVersion { get; set; }

        /// <summary>
        /// Images to deploy into the VM supported by Windows setup (based on supported Windows version), normally: WindowsServer, WindowsServerCore.
        /// </summary>
        string SysprepImageName { get; set; }

        /// <summary>
        /// Hosts taking part in the deployment, each with its own settings.
        /// </summary>
        HypervisorConfiguration[] Hypervisors { get; set; }

        NetworkConfiguration[] Networks { get; set; }

        /// <summary>
        /// Weights for sharing bandwidth between mirror and target traffic.
        /// </summary>
        long MirrorBandwidthWeight { get; set; }

        long TargetBandwidthWeight { get; set; }

        /// <summary>
        /// The switch, adapter and port arrays below describe the host network layout that the
        /// bindings link to networks.
        /// </summary>
        VirtualSwitchConfiguration[] VirtualSwitches { get; set; }

        PhysicalAdapterConfiguration[] PhysicalAdapters { get; set; }

        VirtualPortConfiguration[] VirtualPorts { get; set; }

        CustomPortConfiguration[] CustomPorts { get; set; }

        NetworkBinding[] NetworkBindings { get; set; }

        /// <summary>
        /// Deployment work items to be run for this configuration.
        /// </summary>
        DeploymentTask[] Tasks { get; set; }

        /// <summary>
        /// Whether a storage pool is created automatically.
        /// </summary>
        bool AutoCreatePool { get; set; }

        /// <summary>
        /// Whether the VM and host initiator IQNs are kept fixed.
        /// </summary>
        bool PinVmInitiatorIqn { get; set; }

        bool PinHostInitiatorIqn { get; set; }

        string LogFolder { get; set; }

        /// <summary>
        /// When true, the name lookup check during validation is skipped.
        /// </summary>
        bool SkipNslookupValidation { get; set; }

        /// <summary>
        /// Serializes current automation configuration into the specified XML template file.
        /// </summary>
        /// <param name="fileName">The name of a file to serialized the configuration into.</param>
        void SaveToXmlTemplate(string fileName);

        /// <summary>
        /// Reads the file at XmlConfigurationPath into XmlConfiguration.
        /// </summary>
        void LoadXmlConfiguration();
    }
}
