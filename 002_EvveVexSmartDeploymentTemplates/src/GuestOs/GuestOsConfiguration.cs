/*
 * Holds the editable settings for deploying storage-server virtual machines onto a set of
 * hypervisors, and moves them between three forms: a flat name/value store, a typed XML template
 * and a list of validation results. LoadXmlConfiguration copies a deserialized template into the
 * properties. It matches the template's hosts, switches and adapters against the Hypervisors,
 * PhysicalAdapters and Inventory already loaded, and throws XmlSchemaException when a name cannot
 * be matched. Validate walks the same properties lazily and yields errors and warnings. Store and
 * Restore write and read the properties by name, sharing them with the base class and with one
 * embedded telemetry configuration that also takes part in validation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security;
using System.ServiceProcess;
using System.Xml.Schema;
using System.Xml.Serialization;
using EvveVex.Executive.Scsi;
using EvveVex.Integrations.Common.Core;
using EvveVex.Integrations.Common.Management;
using EvveVex.Integrations.Common.Net;
using EvveVex.SmartDeployment.Actions.GuestOs;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Helpers;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate;
using EvveVex.SmartDeployment.Templates.Helpers;
using NetworkCredential = System.Net.NetworkCredential;
using IPAddress = System.Net.IPAddress;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    /// <summary>
    /// Defines base abstract class for deployment configuration elements
    /// to be used in product configuration as a part of integration/extension modules.
    /// </summary>
    public abstract class GuestOsConfiguration<T, TXmlConfiguration> : CloneableConfiguration<T>, IGuestOsConfiguration<TXmlConfiguration>, IProductSpecificConfiguration, ITelemetryConfiguration, IWithValidation
        where T : ConfigurationBase, new()
        where TXmlConfiguration : XmlConfigurationTemplate, new()
    {
        /// <summary>
        /// Gets minimum number of CPUs of target virtual machine.
        /// </summary>
        public const int MinCpuCount = 1;

        /// <summary>
        /// Gets maximum number of CPUs of target virtual machine.
        /// </summary>
        public const int MaxCpuCount = 240;

        /// <summary>
        /// Gets minimum size of RAM of target virtual machine in gigabytes.
        /// </summary>
        public const long MinRamSize = 2;

        /// <summary>
        /// Gets maximum size of RAM of target virtual machine in terabytes.
        /// </summary>
        public const long MaxRamSize = 12;

        /// <summary>
        /// Gets minimum size of total disks attached to target virtual machine.
        /// </summary>
        public const long MinDiskSize = 64;

        /// <summary>
        /// Gets maximum size of total disks attached to target virtual machine.
        /// </summary>
        public const long MaxDiskSize = 64;

        /// <summary>
        /// Gets base SmartDeployment configuration file version supported by templates engine.
        /// </summary>
        public abstract Version MinXmlSchemaVersion { get; }

        /// <summary>
        /// Saves current configuration to specified XML file.
        /// </summary>
        /// <param name="fileName">Name of file to save configuration to.</param>
        public abstract void SaveToXmlTemplate(string fileName);

        #region Configuration Properties

        #region Product

        /// <summary>
        /// Gets/sets product type name.
        /// </summary>
        public string ProductType { get; set; }

        /// <summary>
        /// Gets/sets target EvveVex server group connection.
        /// </summary>
        public StorableConnectionData ServerGroupConnection { get; set; }

        #endregion

        #region Environment

        /// <summary>
        /// Gets/sets environment inventory.
        /// </summary>
        public Inventory Inventory { get; set; }

        /// <summary>
        /// Storage virtual machines name prefix.
        /// </summary>
        [XmlIgnore]
        public string Prefix { get; set; }

        /// <summary>
        /// Storage virtual machines restart machine events.
        /// </summary>
        [XmlIgnore]
        public string[] PendingReboots { get; set; }

        #endregion

        #region Common Settings

        /// <summary>
        /// Gets/sets number of CPUs of target virtual machine.
        /// </summary>
        public int CpuCount { get; set; }

        /// <summary>
        /// Gets preferred number of CPUs of target virtual machine.
        /// </summary>
        public int PreferredCpuCount { get; set; }

        /// <summary>
        /// Gets/sets number of RAM of target virtual machine.
        /// </summary>
        public int RamSizeMb { get; set; }

        /// <summary>
        /// Gets preferred size of RAM of target virtual machine in gigabytes.
        /// </summary>
        public int PreferredRamSize { get; set; }

        /// <summary>
        /// Gets/sets maximum total vhost disk size attached to target virtual machine.
        /// </summary>
        public ulong DiskMaxSizeBytes { get; set; }

        /// <summary>
        /// Gets preferred size of total disks attached to target virtual machine.
        /// </summary>
        public ulong PreferredDiskSize { get; set; }

        /// <summary>
        /// Gets/sets standard name for the time zone of target virtual machine.
        /// </summary>
        public string TimeZoneId { get; set; }

        /// <summary>
        /// Gets/sets language pack tag.
        /// </summary>
        public string LanguagePackTag { get; set; }

        /// <summary>
        /// Gets/sets desired name of Local Administrator account of target virtual machine.
        /// </summary>
        public string AdministratorName { get; set; }

        /// <summary>
        /// Gets/sets password of Local Administrator account of target virtual machine.
        /// </summary>
        public SecureString AdministratorPassword { get; set; }

        /// <summary>
        /// Gets/sets desired login credentials of DcsAdmin user of target virtual machine.
        /// </summary>
        public SecureString DcsAdminPassword { get; set; }

        /// <summary>
        /// Gets/sets Windows Server license key.
        /// </summary>
        public string LicenseKey { get; set; }

        /// <summary>
        /// Gets/sets path to sysprep ISO file.
        /// </summary>
        public string SysprepIsoPath { get; set; }

        /// <summary>
        /// Gets/sets Windows OS version.
        /// </summary>
        public KnownWindowsVersion WindowsVersion { get; set; }

        /// <summary>
        /// Gets/sets Windows image name.
        /// </summary>
        public string SysprepImageName { get; set; }

        /// <summary>
        /// Gets/sets list of target hypervisors.
        /// </summary>
        public HypervisorConfiguration[] Hypervisors { get; set; }

        /// <summary>
        /// Gets/sets list of networks of target storage server virtual machine.
        /// </summary>
        public NetworkConfiguration[] Networks { get; set; }

        /// <summary>
        /// Gets/sets minimum network mirroring bandwidth weight in percents.
        /// </summary>
        public long MirrorBandwidthWeight { get; set; }

        /// <summary>
        /// Gets/sets minimum Target network bandwidth weight in percents.
        /// </summary>
        public long TargetBandwidthWeight { get; set; }

        /// <summary>
        /// Gets/sets list of virtual switches to be created on hypervisors.
        /// </summary>
        public VirtualSwitchConfiguration[] VirtualSwitches { get; set; }

        /// <summary>
        /// Gets/sets list of physical adapters of hypervisors to be bound to virtual switches.
        /// </summary>
        public PhysicalAdapterConfiguration[] PhysicalAdapters { get; set; }

        /// <summary>
        /// Gets/sets list of virtual adapters to be created on hypervisors or storage server virtual machines.
        /// </summary>
        public VirtualPortConfiguration[] VirtualPorts { get; set; }

        /// <summary>
        /// Gets/sets list of ad hoc IP address that are required to perform on-line installation
        /// when no DHCP server is present.
        /// </summary>
        public CustomPortConfiguration[] CustomPorts { get; set; }

        /// <summary>
        /// Gets/sets list of network bindings of target storage server virtual machine.
        /// </summary>
        public NetworkBinding[] NetworkBindings { get; set; }

        /// <summary>
        /// Gets/sets array of custom deployment tasks for storage server virtual machine.
        /// </summary>
        public DeploymentTask[] Tasks { get; set; }

        /// <summary>
        /// Gets/sets value indicating whether to create new storage pool on each hypervisor if not exist.
        /// </summary>
        public bool AutoCreatePool { get; set; }

        /// <summary>
        /// Gets/sets value indicating whether to statically bind virtual port iSCSI IQN value to NIC address.
        /// Reduces IQN collision risk at the cost of reduced advertised IQN uniqueness.
        /// </summary>
        public bool PinVmInitiatorIqn { get; set; }

        /// <summary>
        /// Gets/sets value indicating whether to statically bind IQN value to the system (host).
        /// </summary>
        public bool PinHostInitiatorIqn { get; set; }

        /// <summary>
        /// Gets/sets log folder path.
        /// </summary>
        public string LogFolder { get; set; }

        /// <summary>
        /// Gets/sets value indicating whether to skip the network parameters NSLOOKUP validation.
        /// </summary>
        public bool SkipNslookupValidation { get; set; }

        #endregion

        #region Telemetry 

        /// <summary>
        /// Gets/sets path to source file containing telemetry data
        /// </summary>
        public string TmyDataSourceFilePath
        {
            // The three telemetry properties keep no state of their own; each reads and writes the
            // private _telemetryConfiguration, so values set through them are exactly what that
            // object's Store, Restore and Validate see.
            get => _telemetryConfiguration.TmyDataSourceFilePath;
            set => _telemetryConfiguration.TmyDataSourceFilePath = value;
        }

        /// <summary>
        /// Gets/sets path where telemetry data will be uploaded
        /// </summary>
        public string TmyDataDestinationFilePath
        {
            get => _telemetryConfiguration.TmyDataDestinationFilePath;
            set => _telemetryConfiguration.TmyDataDestinationFilePath = value;
        }

        /// <summary>
        /// Should telemetry data be uploaded
        /// </summary>
        public bool UploadTmyData
        {
            get => _telemetryConfiguration.UploadTmyData;
            set => _telemetryConfiguration.UploadTmyData = value;
        }

        /// <summary>
        /// Created once with the instance and never replaced, since the field is readonly. Restore,
        /// Store and Validate each delegate to it, so the telemetry settings travel with this
        /// configuration without their names appearing in the switch in Restore.
        /// </summary>
        private readonly TelemetryConfiguration _telemetryConfiguration = new TelemetryConfiguration();

        #endregion

        /// <summary>
        /// Gets/sets SmartDeployment XML configuration to be modified in process of product configuration.
        /// </summary>
        public TXmlConfiguration XmlConfiguration { get; set; }

        /// <summary>
        /// Gets/sets array of XML configuration schemas that are supported by current product configuration you have dealing with.
        /// </summary>
        public string[] XmlConfigurationSchemas { get; set; }

        /// <summary>
        /// Dictionary mapping network type to OS network binding port role
        /// </summary>
        public readonly Dictionary<NetworkType, PortRole> PortRoleMap = new Dictionary<NetworkType, PortRole>
        {
            [NetworkType.None] = 0,
            [NetworkType.Management] = 0,
            [NetworkType.Mirror] = PortRole.Initiator,
            [NetworkType.Target] = PortRole.Target
        };

        /// <summary>
        /// Dictionary mapping network type to network adapter name
        /// </summary>
        public readonly Dictionary<NetworkType, string> PortDescriptionMap = new Dictionary<NetworkType, string>
        {
            [NetworkType.None] = "",
            [NetworkType.Management] = Resources.ManagementPortDescription,
            [NetworkType.Mirror] = Resources.MirrorPortDescription,
            [NetworkType.Target] = Resources.TargetPortDescription
        };

        #endregion

        #region Validation

        /// <summary>
        /// Validates product configuration to ensure values correcteness.
        /// </summary>
        public virtual IEnumerable<ValidationResult> Validate()
        {
            #region Physical Configuration

            // Checks run in a fixed order and results are yielded lazily: nothing is checked until
            // the caller enumerates, and each enumeration repeats every check, including the file
            // and time zone lookups. One value can produce several results; with CpuCount 0 and
            // PreferredCpuCount 4 the caller gets the minimum error and then the preferred
            // warning.
            if (CpuCount < MinCpuCount)
            {
                string message = string.Format(GuestOsResources.VmConfigMinCpuCount, MinCpuCount);
                // Each result is tagged with the name of the setting it concerns; several checks
                // further down share one tag, as all network checks use NetworkSettingsTag.
                yield return new ValidationResult("CpuCount", message);
            }

            // Falling short of the preferred count is only a warning, so a value between
            // MinCpuCount and PreferredCpuCount passes with no error.
            if (CpuCount < PreferredCpuCount)
            {
                string message = string.Format(GuestOsResources.VmConfigPreferedCpuCount, PreferredCpuCount);
                yield return new ValidationResult("CpuCount", message, ValidationResult.IssueSeverity.Warning);
            }

            if (CpuCount > MaxCpuCount)
            {
                string message = string.Format(GuestOsResources.VmConfigMaxCpuCount, MaxCpuCount);
                yield return new ValidationResult("CpuCount", message);
            }

            // RamSizeMb is in megabytes while MinRamSize is in gigabytes, hence the factor of
            // 1024: the floor is 2 × 1024 = 2048 MB, so 2047 fails and 2048 passes.
            if (RamSizeMb < MinRamSize * 1024)
            {
                string message = string.Format(GuestOsResources.VmConfigMinRamSize, MinRamSize);
                yield return new ValidationResult("RamSizeMb", message);
            }

            // PreferredRamSize is also in gigabytes; a preferred size of 8 gives a warning for
            // anything below 8192 MB.
            if (RamSizeMb < PreferredRamSize * 1024)
            {
                string message = string.Format(GuestOsResources.VmConfigPreferedRamSize, PreferredRamSize);
                yield return new ValidationResult("RamSizeMb", message, ValidationResult.IssueSeverity.Warning);
            }

            // MaxRamSize is in terabytes, so it is scaled twice: 12 × 1024 × 1024 = 12,582,912 MB
            // is the largest accepted value.
            if (RamSizeMb > MaxRamSize * 1024 * 1024)
            {
                string message = string.Format(GuestOsResources.VmConfigMaxRamSize, MaxRamSize);
                yield return new ValidationResult("RamSizeMb", message);
            }

            // DiskMaxSizeBytes is in bytes and MinDiskSize in gigabytes, so 64 × 1024³ =
            // 68,719,476,736 bytes is the smallest total accepted.
            if (DiskMaxSizeBytes < MinDiskSize * 1024 * 1024 * 1024)
            {
                string message = string.Format(GuestOsResources.VmConfigMinDiskSize, MinDiskSize);
                yield return new ValidationResult("DiskMaxSizeBytes", message);
            }

            // PreferredDiskSize is in gigabytes as well, scaled by 1024³ before the comparison;
            // falling below it is only a warning.
            if (DiskMaxSizeBytes < PreferredDiskSize * 1024 * 1024 * 1024)
            {
                string message = string.Format(GuestOsResources.VmConfigPreferedDiskSize, PreferredDiskSize);
                yield return new ValidationResult("DiskMaxSizeBytes", message, ValidationResult.IssueSeverity.Warning);
            }

            // For the upper bound the constant is read as terabytes and scaled by 1024⁴: 64 ×
            // 1024⁴ = 70,368,744,177,664 bytes is the largest total accepted.
            if (DiskMaxSizeBytes > MaxDiskSize * 1024 * 1024 * 1024 * 1024)
            {
                string message = string.Format(GuestOsResources.VmConfigMaxDiskSize, MaxDiskSize);
                yield return new ValidationResult("DiskMaxSizeBytes", message);
            }

            // A null or empty id is reported as unset. Any other id must match, ignoring case, the
            // Id of a time zone known to the machine running this validation, not the target VM.
            if (string.IsNullOrEmpty(TimeZoneId))
            {
                string message = GuestOsResources.VmConfigTimeZoneNotSet;
                yield return new ValidationResult("TimeZoneId", message);
            }
            else if (!TimeZoneInfo.GetSystemTimeZones().Any(tz => tz.Id.Equals(TimeZoneId, StringComparison.OrdinalIgnoreCase)))
            {
                string message = GuestOsResources.VmConfigTimeZoneInvalid;
                yield return new ValidationResult("TimeZoneId", message);
            }

            // Only an empty string counts as unset; a null tag skips both checks. Any other value
            // must equal, with case, the LanguageTag of one entry in LanguagePack.SupportedPacks.
            if (string.Equals(LanguagePackTag, string.Empty))
            {
                string message = GuestOsResources.VmConfigLanguagePackTagNotSet;
                yield return new ValidationResult("LanguagePackTag", message);
            }
            else if (LanguagePackTag != null && !LanguagePack.SupportedPacks.Exists(x => x.LanguageTag == LanguagePackTag))
            {
                string message = GuestOsResources.VmConfigLanguagePackTagInvalid;
                yield return new ValidationResult("LanguagePackTag", message);
            }

            // Null and zero-length passwords give the same result; only a non-empty password is
            // turned into plain text and passed to the complexity check.
            if (AdministratorPassword == null || AdministratorPassword.Length == 0)
            {
                string message = Resources.EmptyPasswordMessage;
                yield return new ValidationResult("AdministratorPassword", message);
            }
            else
            {
                if (!Validator.CheckPassword(AdministratorPassword.ToUnsecureString(), out string complexityMessage))
                {
                    // Both parts have their trailing periods trimmed and one period put back, so
                    // 'Too weak.' and 'Needs a digit' combine to 'Too weak. Needs a digit.'.
                    string message = Resources.PasswordComplexityMessage.TrimEnd('.') + ". " + complexityMessage.TrimEnd('.') + ".";
                    yield return new ValidationResult("AdministratorPassword", message);
                }
            }

            // Same rules as the administrator password, reported under the DcsAdminPassword tag.
            if (DcsAdminPassword == null || DcsAdminPassword.Length == 0)
            {
                string message = Resources.EmptyPasswordMessage;
                yield return new ValidationResult("DcsAdminPassword", message);
            }
            else
            {
                if (!Validator.CheckPassword(DcsAdminPassword.ToUnsecureString(), out string complexityMessage))
                {
                    string message = Resources.PasswordComplexityMessage.TrimEnd('.') + ". " + complexityMessage.TrimEnd('.') + ".";
                    yield return new ValidationResult("DcsAdminPassword", message);
                }
            }

            // File.Exists returns false for a null or empty path as well as for a missing or
            // inaccessible file, so each of these gives this same error.
            if (!File.Exists(SysprepIsoPath))
            {
                string message = GuestOsResources.VmConfigSysprepIsoPath;
                yield return new ValidationResult("SysprepIsoPath", message);
            }

            // A blank or whitespace key is only a warning, so validation can pass without a
            // license key.
            if (string.IsNullOrWhiteSpace(LicenseKey))
            {
                string message = GuestOsResources.VmConfigLicenseKeyNotSet;
                yield return new ValidationResult("LicenseKey", message, ValidationResult.IssueSeverity.Warning);
            }

            // A null or empty list is an error. Otherwise Ids must be unique ignoring case, so
            // 'HV1' and 'hv1' count as duplicates.
            if (Hypervisors == null || Hypervisors.Length == 0)
            {
                string message = GuestOsResources.InvalidTargetHypervisors;
                yield return new ValidationResult("Hypervisors", message);
            }
            else if (Hypervisors.Length != Hypervisors.Select(h => h.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count())
            {
                string message = GuestOsResources.DuplicateHypervisors;
                yield return new ValidationResult("Hypervisors", message);
            }

            // Hypervisors
            List<string> serverNames = new List<string>();
            // The per-hypervisor checks still run after the list errors above, in Name order so
            // that results come out in a stable order; a null list becomes an empty sequence and
            // the loop is skipped.
            foreach (HypervisorConfiguration hypervisor in Hypervisors?.OrderBy(h => h.Name) ?? Enumerable.Empty<HypervisorConfiguration>())
            {
                foreach (ValidationResult result in hypervisor.Validate())
                {
                    yield return result;
                }

                // When pools are to be created automatically, each hypervisor needs at least one
                // PhysicalDiskDrive in the inventory; without an Inventory this check is skipped.
                if (AutoCreatePool &&
                    Inventory != null &&
                    !Inventory.GetItems<PhysicalDiskDrive>(hypervisor.Id).Any())
                {
                    string message = string.Format(GuestOsResources.StorageConfigNoAvailableDisks, hypervisor.Name);
                    yield return new ValidationResult("AvailableStorage", message);
                }

                // Computer names are compared, ignoring case, with those of hypervisors already
                // visited in Name order, so only the second and later holders of a name are
                // reported.
                if (serverNames.Contains(hypervisor.ComputerName, StringComparer.OrdinalIgnoreCase))
                {
                    string message = string.Format(GuestOsResources.InvalidStorageServerName, hypervisor.ComputerName);
                    yield return new ValidationResult("ComputerName", message);
                }
                serverNames.Add(hypervisor.ComputerName);

                // vSwitches
                VirtualSwitchConfiguration[] vSwitches = VirtualSwitches?.Where(vSwitch => vSwitch.HypervisorId == hypervisor.Id).ToArray();
                // Switches are matched to this hypervisor by exact, case-sensitive Id. A
                // hypervisor with no switch gets one error and no per-switch checks.
                if (vSwitches == null ||
                    vSwitches.Length == 0)
                {
                    string message = string.Format(GuestOsResources.NetConfigvSwitchesNotSet, hypervisor.Name);
                    yield return new ValidationResult("NetworkSettingsTag", message);
                }
                else
                {
                    // Switch names only need to be unique among one hypervisor's switches; the
                    // same name on two hypervisors is accepted.
                    List<string> vSwitchNames = new List<string>();
                    foreach (VirtualSwitchConfiguration vSwitch in vSwitches)
                    {
                        foreach (ValidationResult result in vSwitch.Validate())
                        {
                            yield return result;
                        }

                        // physical adapters
                        PhysicalAdapterConfiguration adapter = PhysicalAdapters.FirstOrDefault(a => vSwitch.Id.Equals(a.VirtualSwitchId, StringComparison.OrdinalIgnoreCase));
                        // Only the first adapter bound to the switch, matched by switch Id
                        // ignoring case, is inspected. The checks exclude each other in the order
                        // shown: no adapter, a management adapter or a cluster-role adapter is an
                        // error, while a preconfigured adapter is only a warning.
                        if (adapter == null)
                        {
                            string message = string.Format(GuestOsResources.NetConfigSwitchNicNotFound, vSwitch.Name, hypervisor.Name);
                            yield return new ValidationResult("NetworkSettingsTag", message);
                        }
                        else if (adapter.IsManagement)
                        {
                            string message = string.Format(GuestOsResources.NetConfigSwitchNicIsManagement, vSwitch.Name, hypervisor.Name);
                            yield return new ValidationResult("NetworkSettingsTag", message);
                        }
                        else if (adapter.IsClusterRole)
                        {
                            string message = string.Format(GuestOsResources.NetConfigSwitchNicIsClusterRole, vSwitch.Name, hypervisor.Name);
                            yield return new ValidationResult("NetworkSettingsTag", message);
                        }
                        else if (adapter.IsPreconfigured)
                        {
                            string message = string.Format(GuestOsResources.NetConfigSwitchNicIsPreconfigured, vSwitch.Name, hypervisor.Name);
                            yield return new ValidationResult("NetworkSettingsTag", message, ValidationResult.IssueSeverity.Warning);
                        }

                        if (vSwitchNames.Contains(vSwitch.Name, StringComparer.OrdinalIgnoreCase))
                        {
                            string message = string.Format(GuestOsResources.NetConfigInvalidvSwitchName, vSwitch.Name);
                            yield return new ValidationResult("NetworkSettingsTag", message);
                        }

                        vSwitchNames.Add(vSwitch.Name);
                    }
                }

                // Networks
                if (Networks != null)
                {
                    // Every network must be bound on every hypervisor. The binding is found by
                    // exact network name and hypervisor Id, and a missing binding, or one with no
                    // switch Id, is an error. These ordinal comparisons are why
                    // LoadXmlConfiguration rewrites host names to the hypervisor's own Id casing.
                    foreach (NetworkConfiguration network in Networks)
                    {
                        NetworkBinding nb = NetworkBindings?.FirstOrDefault(b => b.NetworkName == network.Name && b.HypervisorId == hypervisor.Id);
                        if (string.IsNullOrEmpty(nb?.VirtualSwitchId))
                        {
                            string message = string.Format(GuestOsResources.NetConfigNetworkSwitchNotFound, network.Name, hypervisor.Id);
                            yield return new ValidationResult("NetworkSettingsTag", message);
                        }
                    }
                }
            }

            // The network-level checks run once, after the per-hypervisor loop; an absent or empty
            // Networks gives a single error and skips them all.
            if (Networks == null || Networks.Length == 0)
            {
                string message = GuestOsResources.NetConfigNetworksNotSet;
                yield return new ValidationResult("NetworkSettingsTag", message);
            }
            else
            {
                // get addresses reserved by static networks
                List<IPAddress> reservedAddresses = new List<IPAddress>();
                // DNS servers and default gateways of static networks are collected first, so that
                // a custom port address equal to any of them is rejected below, whatever network
                // the port is on. DHCP networks add nothing.
                foreach (NetworkConfiguration network in Networks.Where(n => !n.UseDhcp))
                {
                    if (network.DnsServers != null)
                    {
                        reservedAddresses.AddRange(network.DnsServers);
                    }
                    if (network.DefaultGateway != null)
                    {
                        reservedAddresses.Add(network.DefaultGateway);
                    }
                }

                List<string> networkNames = new List<string>();
                List<IPNetwork> validNets = new List<IPNetwork>();
                // Two running lists are kept: names seen so far, for duplicate detection ignoring
                // case, and subnets seen so far, for overlap detection. Each network is compared
                // only with earlier ones, so the later member of a clashing pair is the one
                // reported.
                foreach (NetworkConfiguration network in Networks)
                {
                    // network name
                    foreach (ValidationResult result in network.Validate())
                    {
                        yield return result;
                    }
                    if (networkNames.Contains(network.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        string message = string.Format(GuestOsResources.NetConfigInvalidNetworkName, network.Name);
                        yield return new ValidationResult("NetworkSettingsTag", message);
                    }
                    networkNames.Add(network.Name);

                    // network/subnet
                    IPNetwork ipNet = null;
                    // A network without an address takes no part in the overlap check and leaves
                    // ipNet null, which makes every custom port on it out of range below.
                    if (network.Network != null)
                    {
                        ipNet = new IPNetwork(network.Network, network.Cidr);
                        // One result is yielded per earlier overlapping subnet, so a network that
                        // overlaps two earlier ones gets the same message twice. The subnet is
                        // kept even when it overlaps.
                        foreach (IPNetwork n in validNets.Where(n => ipNet.Overlap(n)))
                        {
                            string message = string.Format(GuestOsResources.NetConfigNetworkOverlap, network.Name);
                            yield return new ValidationResult("NetworkSettingsTag", message);
                        }
                        validNets.Add(ipNet);
                    }

                    // custom physical addresses
                    if (Hypervisors != null && CustomPorts != null)
                    {
                        // Each hypervisor is checked against the first custom port that matches
                        // the network name and hypervisor Id exactly; later entries for the same
                        // pair are not looked at.
                        foreach (HypervisorConfiguration hypervisor in Hypervisors)
                        {
                            // find matching static ips for the current network and hypervisor
                            CustomPortConfiguration customPort = CustomPorts.FirstOrDefault(cp =>
                                cp.NetworkName == network.Name &&
                                cp.HypervisorId == hypervisor.Id);

                            // Static addresses are all or nothing per network: once any custom
                            // port gives the network an address, every hypervisor must have one.
                            // If no port gives the network an address, the network is skipped for
                            // all hypervisors.
                            if (customPort?.IpAddress == null)
                            {
                                if (!CustomPorts.Any(cp => cp.NetworkName == network.Name && cp.IpAddress != null))
                                    continue;

                                string message = string.Format(GuestOsResources.NetConfigStaticIpNotFound, network.Name, hypervisor.Name);
                                yield return new ValidationResult("NetworkSettingsTag", message);
                                continue;
                            }

                            // The address must lie inside the network's own subnet; a network with
                            // no subnet rejects every custom address.
                            if (ipNet == null || !ipNet.Contains(customPort.IpAddress, true))
                            {
                                string message = string.Format(GuestOsResources.NetConfigStaticIpOutOfRange, network.Name, hypervisor.Name);
                                yield return new ValidationResult("NetworkSettingsTag", message);
                            }

                            if (reservedAddresses.Contains(customPort.IpAddress))
                            {
                                string message = string.Format(GuestOsResources.NetConfigStaticIpNotUnique, network.Name, hypervisor.Name);
                                yield return new ValidationResult("NetworkSettingsTag", message);
                                continue;
                            }

                            reservedAddresses.Add(customPort.IpAddress);
                        }
                    }
                }
            }

            #endregion

            // telemetry
            foreach (var validationResult in _telemetryConfiguration.Validate())
            {
                // Telemetry results come last, after all machine and network checks.
                yield return validationResult;
            }
        }

        #endregion

        #region Service Methods

        /// <summary>
        /// Explicit interface implementation: callers that hold the IGuestOsConfiguration interface
        /// read and write the base class's XmlConfigurationPath, with no second copy kept here.
        /// </summary>
        string IGuestOsConfiguration<TXmlConfiguration>.XmlConfigurationPath
        {
            get => base.XmlConfigurationPath;
            set => base.XmlConfigurationPath = value;
        }

        #endregion

        #region Cloneable configuration implementation

        /// <summary>
        /// Restores one stored name/value pair and reports whether the name was recognized. The
        /// base class is asked first and the telemetry settings second, so a name either of them
        /// accepts never reaches the switch. An unknown name returns false and leaves every
        /// property unchanged.
        /// </summary>
        public override bool Restore(string name, string value)
        {
            if (base.Restore(name, value))
            {
                return true;
            }

            if (_telemetryConfiguration.Restore(name, value))
            {
                return true;
            }

            switch (name)
            {
                case "ProductType":
                    ProductType = RestoreString(value);
                    break;
                // Store writes this entry only when a connection is set, so an absent entry leaves
                // the property as it was.
                case "ServerGroupConnection":
                    ServerGroupConnection = RestoreObject<StorableConnectionData>(value);
                    break;
                case "Prefix":
                    Prefix = RestoreString(value);
                    break;
                case "CpuCount":
                    CpuCount = RestoreValue<int>(value);
                    break;
                case "PreferredCpuCount":
                    PreferredCpuCount = RestoreValue<int>(value);
                    break;
                case "RamSizeMb":
                    RamSizeMb = RestoreValue<int>(value);
                    break;
                case "PreferredRamSize":
                    PreferredRamSize = RestoreValue<int>(value);
                    break;
                case "DiskMaxSizeBytes":
                    DiskMaxSizeBytes = RestoreValue<ulong>(value);
                    break;
                case "PreferredDiskSize":
                    PreferredDiskSize = RestoreValue<ulong>(value);
                    break;
                case "TimeZoneId":
                    TimeZoneId = RestoreString(value);
                    break;
                case "LanguagePackTag":
                    LanguagePackTag = RestoreString(value);
                    break;
                case "AdministratorName":
                    AdministratorName = RestoreString(value);
                    break;
                case "AdministratorPassword":
                    // Passwords are stored inside a SecureStorableString. The plain Value is
                    // turned back into a SecureString through NetworkCredential, whose
                    // SecurePassword property builds one from a string.
                    SecureStorableString adminPassword = RestoreObject<SecureStorableString>(value);
                    AdministratorPassword = new NetworkCredential(string.Empty, adminPassword.Value).SecurePassword;
                    break;
                case "DcsAdminPassword":
                    SecureStorableString dcsAdminPassword = RestoreObject<SecureStorableString>(value);
                    DcsAdminPassword = new NetworkCredential(string.Empty, dcsAdminPassword.Value).SecurePassword;
                    break;
                case "LicenseKey":
                    LicenseKey = RestoreString(value);
                    break;
                case "SysprepIsoPath":
                    SysprepIsoPath = RestoreString(value);
                    break;
                case "WindowsVersion":
                    // The enum travels as its underlying int, matching the cast in Store.
                    WindowsVersion = (KnownWindowsVersion)RestoreValue<int>(value);
                    break;
                case "SysprepImageName":
                    SysprepImageName = RestoreString(value);
                    break;
                case "Networks":
                    Networks = RestoreObjectArray<NetworkConfiguration>(value);
                    break;
                case "MirrorBandwidthWeight":
                    MirrorBandwidthWeight = RestoreValue<long>(value);
                    break;
                case "TargetBandwidthWeight":
                    TargetBandwidthWeight = RestoreValue<long>(value);
                    break;
                case "VirtualSwitches":
                    VirtualSwitches = RestoreObjectArray<VirtualSwitchConfiguration>(value);
                    break;
                case "PhysicalAdapters":
                    PhysicalAdapters = RestoreObjectArray<PhysicalAdapterConfiguration>(value);
                    break;
                // VirtualPorts is stored as two typed arrays. Each of the two entries puts its
                // restored ports in front of whatever VirtualPorts already holds, so both kinds
                // end up together in one array instead of replacing each other.
                case "HostVirtualPorts":
                    HostPortConfiguration[] hPorts = RestoreObjectArray<HostPortConfiguration>(value);
                    List<VirtualPortConfiguration> hostPorts = new List<VirtualPortConfiguration>();
                    hostPorts.AddRange(hPorts);
                    if (VirtualPorts != null)
                    {
                        hostPorts.AddRange(VirtualPorts);
                    }
                    VirtualPorts = hostPorts.ToArray();
                    break;
                // Same merge as for host ports. If the entries are restored in the order Store
                // writes them, host first, the machine ports end up ahead of the host ports.
                case "VirtualMachineVirtualPorts":
                    VirtualMachinePortConfiguration[] mPorts = RestoreObjectArray<VirtualMachinePortConfiguration>(value);
                    List<VirtualPortConfiguration> machinePorts = new List<VirtualPortConfiguration>();
                    machinePorts.AddRange(mPorts);
                    if (VirtualPorts != null)
                    {
                        machinePorts.AddRange(VirtualPorts);
                    }
                    VirtualPorts = machinePorts.ToArray();
                    break;
                case "CustomPorts":
                    CustomPorts = RestoreObjectArray<CustomPortConfiguration>(value);
                    break;
                case "NetworkBindings":
                    NetworkBindings = RestoreObjectArray<NetworkBinding>(value);
                    break;
                case "AutoCreatePool":
                    AutoCreatePool = RestoreValue<bool>(value);
                    break;
                case "PinVmInitiatorIqn":
                    PinVmInitiatorIqn = RestoreValue<bool>(value);
                    break;
                case "PinHostInitiatorIqn":
                    PinHostInitiatorIqn = RestoreValue<bool>(value);
                    break;
                case "LogFolder":
                    LogFolder = RestoreString(value);
                    break;
                case "SkipNslookupValidation":
                    SkipNslookupValidation = RestoreValue<bool>(value);
                    break;
                // Names not handled here are left for the caller, which sees false.
                default:
                    return false;
            }

            // Every matched case reaches this line, so true means the name was consumed.
            return true;
        }

        /// <summary>
        /// Writes the settings as named entries, after the base class's entries and before the
        /// telemetry entries. Strings and value types are always written; objects and arrays are
        /// written only when set, which is why Restore must cope with their absence.
        /// </summary>
        public override void Store(System.Text.StringBuilder storage)
        {
            base.Store(storage);

            StoreString(storage, "ProductType", ProductType);
            if (ServerGroupConnection != null)
            {
                StoreObject(storage, "ServerGroupConnection", ServerGroupConnection);
            }

            StoreString(storage, "Prefix", Prefix);
            StoreValue(storage, "CpuCount", CpuCount);
            StoreValue(storage, "PreferredCpuCount", PreferredCpuCount);
            StoreValue(storage, "RamSizeMb", RamSizeMb);
            StoreValue(storage, "PreferredRamSize", PreferredRamSize);
            StoreValue(storage, "DiskMaxSizeBytes", DiskMaxSizeBytes);
            StoreValue(storage, "PreferredDiskSize", PreferredDiskSize);
            StoreString(storage, "TimeZoneId", TimeZoneId);
            StoreString(storage, "LanguagePackTag", LanguagePackTag);
            StoreString(storage, "AdministratorName", AdministratorName);
            // Each SecureString is turned into plain text and wrapped in a SecureStorableString
            // for storage; Restore reverses this through NetworkCredential.
            if (AdministratorPassword != null)
            {
                SecureStorableString adminPassword = new SecureStorableString
                {
                    Value = AdministratorPassword.ToUnsecureString()
                };
                StoreObject(storage, "AdministratorPassword", adminPassword);
            }
            if (DcsAdminPassword != null)
            {
                SecureStorableString dscPassword = new SecureStorableString
                {
                    Value = DcsAdminPassword.ToUnsecureString()
                };
                StoreObject(storage, "DcsAdminPassword", dscPassword);
            }
            StoreString(storage, "LicenseKey", LicenseKey);
            StoreString(storage, "SysprepIsoPath", SysprepIsoPath);
            // Stored as its underlying int, which Restore casts back to KnownWindowsVersion.
            StoreValue(storage, "WindowsVersion", (int)WindowsVersion);
            StoreString(storage, "SysprepImageName", SysprepImageName);
            if (Networks != null)
            {
                StoreObjectArray(storage, "Networks", Networks);
            }
            StoreValue(storage, "MirrorBandwidthWeight", MirrorBandwidthWeight);
            StoreValue(storage, "TargetBandwidthWeight", TargetBandwidthWeight);
            if (VirtualSwitches != null)
            {
                StoreObjectArray(storage, "VirtualSwitches", VirtualSwitches);
            }
            if (PhysicalAdapters != null)
            {
                StoreObjectArray(storage, "PhysicalAdapters", PhysicalAdapters);
            }
            // VirtualPorts is split by concrete type into the two entries that Restore merges
            // back. An entry that is neither a HostPortConfiguration nor a
            // VirtualMachinePortConfiguration is not written.
            if (VirtualPorts != null)
            {
                StoreObjectArray(storage, "HostVirtualPorts", VirtualPorts.OfType<HostPortConfiguration>().ToArray());
                StoreObjectArray(storage, "VirtualMachineVirtualPorts", VirtualPorts.OfType<VirtualMachinePortConfiguration>().ToArray());
            }
            if (CustomPorts != null)
            {
                StoreObjectArray(storage, "CustomPorts", CustomPorts);
            }
            if (NetworkBindings != null)
            {
                StoreObjectArray(storage, "NetworkBindings", NetworkBindings);
            }
            StoreValue(storage, "AutoCreatePool", AutoCreatePool);
            StoreValue(storage, "PinVmInitiatorIqn", PinVmInitiatorIqn);
            StoreValue(storage, "PinHostInitiatorIqn", PinHostInitiatorIqn);
            StoreString(storage, "LogFolder", LogFolder);
            StoreValue(storage, "SkipNslookupValidation", SkipNslookupValidation);

            // Telemetry entries go last, after every entry of this class.
            _telemetryConfiguration.Store(storage);
        }

        #endregion

        #region Service methods

        /// <summary>
        /// Stamps the template with the first three parts of the executing assembly's version, so a
        /// version a.b.c.d becomes 'a.b.c', then serializes it with an XmlSerializer for
        /// TXmlConfiguration. File.Create makes a new file or overwrites an existing one, and the
        /// using block closes the stream even if serialization throws.
        /// </summary>
        protected virtual void SaveToXmlTemplate(string fileName, TXmlConfiguration xmlConfigurationTemplate)
        {
            xmlConfigurationTemplate.Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

            // save template to XML file
            using (FileStream srm = File.Create(fileName))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(TXmlConfiguration));
                serializer.Serialize(srm, xmlConfigurationTemplate);
            }
        }

        /// <summary>
        /// The id of the hypervisor that a template names, matched without regard to case; a name
        /// that matches none is kept as it is.
        /// </summary>
        private string HypervisorIdOf(string host)
        {
            // Used when building switches, bindings and custom ports, so that their HypervisorId
            // carries the hypervisor's own casing. Template host 'HV01' with hypervisor Id 'hv01'
            // gives 'hv01', which the ordinal comparisons in Validate then match.
            return Hypervisors.FirstOrDefault(h => string.Equals(h.Id, host, StringComparison.OrdinalIgnoreCase))?.Id ?? host;
        }

        /// <summary>
        /// Copies the deserialized template into the properties. Hypervisors, PhysicalAdapters,
        /// Inventory and Networks must already be filled, because hosts, adapters, switches and
        /// custom ports are resolved against them. The steps must run in this order, since the
        /// bindings look up the VirtualSwitches built just before them. A name that cannot be
        /// resolved raises XmlSchemaException, and properties set by earlier steps keep their new
        /// values.
        /// </summary>
        public virtual void LoadXmlConfiguration()
        {
            CpuCount = XmlConfiguration.VM.CPU;
            RamSizeMb = XmlConfiguration.VM.RAM;
            // The template gives the disk size in gigabytes while the property holds bytes: 100
            // becomes 100 × 1024³ = 107,374,182,400.
            DiskMaxSizeBytes = XmlConfiguration.VM.DiskSizeGB * 1024 * 1024 * 1024;
            TimeZoneId = XmlConfiguration.VM.TimeZone;
            LanguagePackTag = XmlConfiguration.VM.LanguagePackTag;
            AutoCreatePool = XmlConfiguration.VM.AutoCreatePool;

            #region Hypervisors

            List<HypervisorConfiguration> hypervisors = new List<HypervisorConfiguration>();
            List<string> unknownHosts = new List<string>();
            // Only hypervisors named in the template are kept, in template order. Each is matched
            // by Id ignoring case and given the template's VM name as its ComputerName. Unmatched
            // host names are collected so that one exception lists them all, separated by commas.
            foreach (XmlTemplate.HostConfiguration targetHost in XmlConfiguration.Hypervisors)
            {
                HypervisorConfiguration hypervisor = Hypervisors?.FirstOrDefault(h => string.Equals(h.Id, targetHost.HostName, StringComparison.OrdinalIgnoreCase));
                if (hypervisor == null)
                {
                    unknownHosts.Add(targetHost.HostName);
                    continue;
                }

                hypervisor.ComputerName = targetHost.VmName;
                hypervisors.Add(hypervisor);
            }

            if (unknownHosts.Any())
            {
                throw new XmlSchemaException(string.Format(GuestOsResources.XmlConfigUnknownTargetHosts, string.Join(",", unknownHosts)));
            }

            // Hypervisors that the template does not name are dropped here.
            Hypervisors = hypervisors.ToArray();

            #endregion

            #region VSwitches

            // Every virtual switch in the inventory, on any hypervisor, becomes a configuration
            // whose Id and InventoryId are both the inventory Id. All of them are added to
            // VirtualSwitches below, whether or not the template mentions them.
            List<VirtualSwitchConfiguration> exitingvSwitches = Inventory.GetItems<VirtualSwitch>().Select(s => new VirtualSwitchConfiguration
            {
                HypervisorId = s.HypervisorId,
                Id = s.Id,
                InventoryId = s.Id,
                Name = s.Name,
                BandwidthReservationMode = s.BandwidthReservationMode
            }).ToList();

            List<Tuple<string, string>> unknownPhysicalAdapters = new List<Tuple<string, string>>();
            List<XmlTemplate.VirtualSwitchConfiguration> unknownSwitches = new List<XmlTemplate.VirtualSwitchConfiguration>();
            List<Tuple<XmlTemplate.VirtualSwitchConfiguration, string>> unknownPhysicalAdapterBindings = new List<Tuple<XmlTemplate.VirtualSwitchConfiguration, string>>();
            // Three kinds of error are gathered across all template switches before any is thrown:
            // adapters unknown on the switch's host, existing switches not found in the inventory,
            // and adapters not already bound to an existing switch. Adapters are looked up by host
            // and system name, ignoring case.
            foreach (XmlTemplate.VirtualSwitchConfiguration xmlSwitch in XmlConfiguration.Network.VirtualSwitches)
            {
                foreach (XmlTemplate.PhysicalAdapter xmlPhysicalAdapter in xmlSwitch.PhysicalAdapters)
                {
                    if (!PhysicalAdapters.Any(pa => string.Equals(pa.HypervisorId, xmlSwitch.Host, StringComparison.OrdinalIgnoreCase) && string.Equals(pa.SystemName, xmlPhysicalAdapter.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        unknownPhysicalAdapters.Add(new Tuple<string, string>(xmlSwitch.Host, xmlPhysicalAdapter.Name));
                    }
                }

                // A switch marked UseExisting must already exist on its host under that name. When
                // it does not, its binding check is skipped, since there is no switch Id to
                // compare.
                if (xmlSwitch.UseExisting)
                {
                    if (!exitingvSwitches.Any(s => string.Equals(s.HypervisorId, xmlSwitch.Host, StringComparison.OrdinalIgnoreCase) && string.Equals(s.Name, xmlSwitch.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        unknownSwitches.Add(xmlSwitch);
                        continue;
                    }

                    VirtualSwitchConfiguration vSiwtch = exitingvSwitches.First(s => string.Equals(s.HypervisorId, xmlSwitch.Host, StringComparison.OrdinalIgnoreCase) && string.Equals(s.Name, xmlSwitch.Name, StringComparison.OrdinalIgnoreCase));
                    // For an existing switch the template cannot move adapters: each listed
                    // adapter must already carry that switch's Id in VirtualSwitchId.
                    foreach (XmlTemplate.PhysicalAdapter xmlPhysicalAdapter in xmlSwitch.PhysicalAdapters)
                    {
                        if (!PhysicalAdapters.Any(pa => string.Equals(pa.HypervisorId, xmlSwitch.Host, StringComparison.OrdinalIgnoreCase) &&
                                                        string.Equals(pa.SystemName, xmlPhysicalAdapter.Name, StringComparison.OrdinalIgnoreCase) &&
                                                        string.Equals(pa.VirtualSwitchId, vSiwtch.Id, StringComparison.OrdinalIgnoreCase)))
                        {
                            unknownPhysicalAdapterBindings.Add(new Tuple<XmlTemplate.VirtualSwitchConfiguration, string>(xmlSwitch, xmlPhysicalAdapter.Name));
                        }
                    }
                }
            }

            // The exceptions are raised in a fixed order, unknown switches first, so a template
            // with both an unknown switch and an unknown adapter reports only the switch. Each
            // message lists its items as name (host).
            if (unknownSwitches.Any())
            {
                throw new XmlSchemaException(string.Format(GuestOsResources.XmlConfigUnknownVirtualSwitches, string.Join(",", unknownSwitches.Select(s => s.Name + " (" + s.Host + ")"))));
            }

            if (unknownPhysicalAdapters.Any())
            {
                throw new XmlSchemaException(string.Format(GuestOsResources.XmlConfigUnknownPhysicalAdapters, string.Join(",", unknownPhysicalAdapters.Select(a => a.Item2 + " (" + a.Item1 + ")"))));
            }

            if (unknownPhysicalAdapterBindings.Any())
            {
                throw new XmlSchemaException(string.Format(GuestOsResources.XmlConfigUnknownVirtualSwitchesBindings, string.Join(",", unknownPhysicalAdapterBindings.Select(s => s.Item1.Name + " - " + s.Item2 + " (" + s.Item1.Host + ")"))));
            }

            // Switches the template creates get a fresh GUID as Id, automatic bandwidth
            // reservation and the Add operation. Their listed adapters are bound to them by
            // setting VirtualSwitchId and IsBound on the matching PhysicalAdapters entries.
            // ToArray below runs this selector at once, so the adapters are updated here, once per
            // new switch.
            VirtualSwitches = XmlConfiguration.Network.VirtualSwitches.Where(s => !s.UseExisting).Select(s =>
                    {
                        VirtualSwitchConfiguration cVirtualSwitch = new VirtualSwitchConfiguration
                        {
                            HypervisorId = HypervisorIdOf(s.Host),
                            Id = $"{Guid.NewGuid()}",
                            Name = s.Name,
                            BandwidthReservationMode = BandwidthReservationMode.Automatic,
                            Operation = ConfigurationOperation.Add
                        };

                        foreach (XmlTemplate.PhysicalAdapter xmlPhysicalAdapter in s.PhysicalAdapters)
                        {
                            // First cannot throw here, because any adapter missing from
                            // PhysicalAdapters was already collected as unknown and thrown above.
                            PhysicalAdapterConfiguration physicalAdapter = PhysicalAdapters.First(pa => string.Equals(pa.HypervisorId, s.Host, StringComparison.OrdinalIgnoreCase) && string.Equals(pa.SystemName, xmlPhysicalAdapter.Name, StringComparison.OrdinalIgnoreCase));
                            physicalAdapter.VirtualSwitchId = cVirtualSwitch.Id;
                            physicalAdapter.IsBound = true;
                        }

                        // All inventory switches are appended after the new ones, and the whole
                        // set is ordered by the position of each name in the template's switch
                        // list, then by name. Array.IndexOf compares names exactly, so a switch
                        // absent from the template, or differing in case, gets -1 and sorts first.
                        // With template names [B, A] and an inventory-only switch C, the order is
                        // C, B, A.
                        return cVirtualSwitch;
                    }).Concat(exitingvSwitches)
                                 .OrderBy(s => Array.IndexOf(XmlConfiguration.Network.VirtualSwitches.Select(sw => sw.Name).ToArray(), s.Name))
                                 .ThenBy(s => s.Name)
                                 .ToArray();

            #endregion

            #region Network Bindings

            // One binding is made for each host binding of every template network. The switch is
            // found by name and host, ignoring case, among the VirtualSwitches just built. When
            // none matches, VirtualSwitchId stays null, which Validate reports as a network with
            // no switch on that hypervisor.
            NetworkBindings = XmlConfiguration.Network.Networks.SelectMany(n => n.HostBindings.Select(b => new
            {
                Network = n,
                Binding = b
            })).Select(nb =>
            {
                return new NetworkBinding
                {
                    HypervisorId = HypervisorIdOf(nb.Binding.Host),
                    NetworkName = nb.Network.Name,
                    VirtualSwitchId = VirtualSwitches.FirstOrDefault(s => string.Equals(s.Name, nb.Binding.VirtualSwitch, StringComparison.OrdinalIgnoreCase) &&
                                                                          string.Equals(s.HypervisorId, nb.Binding.Host, StringComparison.OrdinalIgnoreCase))?.Id
                };
            }).ToArray();

            #endregion

            #region Ad Hoc Network Addresses

            // Only host bindings that carry a non-blank IP string become custom ports.
            // IPAddress.Parse throws FormatException when that string is not a valid address.
            CustomPorts = XmlConfiguration.Network.Networks.SelectMany(n => n.HostBindings.Select(b => new
            {
                Network = n,
                Binding = b
            })).Where(nb => !string.IsNullOrWhiteSpace(nb.Binding.IP))
              .Select(nb => new CustomPortConfiguration
              {
                  HypervisorId = HypervisorIdOf(nb.Binding.Host),
                  NetworkName = nb.Network.Name,
                  IpAddress = IPAddress.Parse(nb.Binding.IP)
              })
              .ToArray();

            // Each custom port's network is looked up in Networks by name, ignoring case, and
            // First throws InvalidOperationException when no network matches. The network must be
            // static and of Management type; otherwise XmlSchemaException names the network and
            // the address.
            foreach (CustomPortConfiguration customPort in CustomPorts)
            {
                NetworkConfiguration network = Networks.First(n => string.Equals(n.Name, customPort.NetworkName, StringComparison.OrdinalIgnoreCase));

                // check Custom port Network settings
                if (network.UseDhcp)
                {
                    throw new XmlSchemaException(string.Format(GuestOsResources.XmlConfigNetworkBindingDhcpCustomPortInvalid, customPort.NetworkName, customPort.IpAddress));
                }

                if (network.NetworkType != NetworkType.Management)
                {
                    throw new XmlSchemaException(string.Format(GuestOsResources.XmlConfigNetworkBindingTypeCustomPortInvalid, customPort.NetworkName, customPort.IpAddress));
                }
            }

            #endregion
        }
        #endregion
    }
}
