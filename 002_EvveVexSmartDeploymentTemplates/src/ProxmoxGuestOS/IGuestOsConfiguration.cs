using System.Security;
using EvveVex.SmartDeployment.Actions.GuestOs;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.ProxmoxGuestOS.XmlTemplate;

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS
{
    /// <summary>
    /// Represents GuestOS configuration.
    /// </summary>
    /// <typeparam name="TXmlConfiguration">XML template type.</typeparam>
    public interface IGuestOsConfiguration<TXmlConfiguration> :
        IProductSpecificConfiguration,
        IWithValidation
        where TXmlConfiguration : XmlConfigurationTemplate, new()
    {
        /// <summary>
        /// Minimal XML schema version string supported by current implementation of GuestOS Actions Plug-in.
        /// </summary>
        System.Version MinXmlSchemaVersion { get; }

        /// <summary>
        /// Connection details to existing server to connect to as part of GuestOS deployment.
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
        /// Current and preferred CPU counts are separate; the processor type is given as a string.
        /// </summary>
        int CpuCount { get; set; }

        string CpuProcessor { get; set; }

        int PreferredCpuCount { get; set; }

        /// <summary>
        /// RAM is given in megabytes and the disk sizes in bytes as unsigned values.
        /// </summary>
        int RamSizeMb { get; set; }

        int PreferredRamSize { get; set; }

        ulong DiskMaxSizeBytes { get; set; }

        ulong PreferredDiskSize { get; set; }

        /// <summary>
        /// The VM hardware settings below are plain strings passed on as given.
        /// </summary>
        string ScsiHardware { get; set; }

        string NetworkModel { get; set; }

        string VirtualMachineAgent { get; set; }

        string VmHardwareModel { get; set; }

        string VmArchitecture { get; set; }

        /// <summary>
        /// Memory balloon setting of the VM, given as an integer.
        /// </summary>
        int VmMemoryBalloon { get; set; }

        string VmBIOS { get; set; }

        /// <summary>
        /// Number of CPU sockets given to the VM.
        /// </summary>
        int VmSockets { get; set; }

        string OStype { get; set; }

        /// <summary>
        /// Time limit for operations, given in minutes.
        /// </summary>
        int TimeoutInMinutes { get; set; }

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
        /// Path to the installer package for the plug-in.
        /// </summary>
        string PluginInstallerPath { get; set; }

        /// <summary>
        /// Windows OS version in images to deploy into the VM.
        /// </summary>
        KnownWindowsVersion WindowsVersion { get; set; }

        /// <summary>
        /// Images to deploy into the VM supported by Windows setup (based on supported Windows version), normally: WindowsServer, WindowsServerCore.
        /// </summary>
        string SysprepImageName { get; set; }

        /// <summary>
        /// Proxmox hosts taking part in the deployment.
        /// </summary>
        ProxmoxHostConfiguration[] Hypervisors { get; set; }

        /// <summary>
        /// Weights for sharing bandwidth between mirror and target traffic.
        /// </summary>
        long MirrorBandwidthWeight { get; set; }

        long TargetBandwidthWeight { get; set; }

        NetworkConfiguration[] Networks { get; set; }

        /// <summary>
        /// Pool settings used in the expert pool configuration.
        /// </summary>
        PoolConfiguration[] PoolSettings { get; set; }

        NetworkBridgeConfiguration[] NetworkBridges { get; set; }

        PhysicalAdapterConfiguration[] PhysicalAdapters { get; set; }

        CustomPortConfiguration[] CustomPorts { get; set; }

        VirtualPortConfiguration[] VirtualPorts { get; set; }

        /// <summary>
        /// VMs, disks and storages known for the hosts.
        /// </summary>
        VirtualMachineConfiguration[] VirtualMachines { get; set; }

        DiskConfiguration[] AvailableDisks { get; set; }

        StorageConfiguration[] VMStorages { get; set; }

        StorageConfiguration[] ISOStorages { get; set; }

        /// <summary>
        /// Links between the networks and the adapters or ports.
        /// </summary>
        NetworkBinding[] NetworkBindings { get; set; }

        DeploymentTask[] Tasks { get; set; }

        bool AutoCreatePool { get; set; }

        bool PinVmInitiatorIqn { get; set; }

        bool PinHostInitiatorIqn { get; set; }

        string LogFolder { get; set; }

        bool SkipNslookupValidation { get; set; }

        /// <summary>
        /// State for the expert pool configuration popup and its loading.
        /// </summary>
        bool ExpertPoolConfigPopupShown { get; set; }

        bool LoadExpertPoolConfigEnabled { get; set; }

        /// <summary>
        /// Serializes current automation configuration into the specified XML template file.
        /// </summary>
        /// <param name="fileName">The name of a file to serialized the configuration into.</param>
        void SaveToXmlTemplate(string fileName, bool isSaveExpertPoolConfigEnabled);

        /// <summary>
        /// The flag controls whether expert pool settings are read from the XML file.
        /// </summary>
        void LoadXmlConfiguration(bool isLoadExpertPoolConfigEnabled);
    }
}
