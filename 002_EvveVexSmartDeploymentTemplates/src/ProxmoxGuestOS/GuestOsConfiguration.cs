using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using EvveVex.Integrations.Common.Core;
using EvveVex.Integrations.Common.Net;
using EvveVex.SmartDeployment.Actions.GuestOs;
using EvveVex.SmartDeployment.Actions.ProxmoxGuestOs_Common;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Helpers;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.GuestOs;
using EvveVex.SmartDeployment.Templates.Helpers;
using EvveVex.SmartDeployment.Templates.ProxmoxGuestOS.XmlTemplate;
using IPAddress = System.Net.IPAddress;

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS
{
    /// <summary>
    /// Defines the configuration settings for VM deployment
    /// </summary>
    public abstract class GuestOsConfiguration<T, TXmlConfiguration>
        : CloneableConfiguration<T>, IGuestOsConfiguration<TXmlConfiguration>, IProductSpecificConfiguration, IWithValidation
        where T : ConfigurationBase, new()
        where TXmlConfiguration : XmlConfigurationTemplate, new()
    {
        
        #region Constants

        /// <summary>
        /// Minimum CPU count for VMs
        /// </summary>
        public const int MinCpuCount = 1;

        /// <summary>
        /// Maximum CPU count for VMs
        /// </summary>
        public const int MaxCpuCount = 240;

        /// <summary>
        /// Minimum RAM size for VMs in GB
        /// </summary>
        public const long MinRamSize = 2;

        /// <summary>
        /// Maximum RAM size for VMs in TB
        /// </summary>
        public const long MaxRamSize = 12;

        /// <summary>
        /// Minimum disk size for VMs in GB
        /// </summary>
        public const long MinDiskSize = 64;

        /// <summary>
        /// Maximum disk size for VMs in TB
        /// </summary>
        public const long MaxDiskSize = 64;

        #endregion

        #region Public Fields
        /// <summary>
        /// Gets or sets the current product type.
        /// </summary>
        public string ProductType { get; set; }

        /// <summary>
        /// Gets or sets the storage services connection data
        /// </summary>
        public StorableConnectionData ServerGroupConnection { get; set; }

        /// <summary>
        /// See See <see cref="Inventory"/>.
        /// </summary>
        public Inventory Inventory { get; set; }

        /// <summary>
        /// See <see cref="ProxmoxGuestOSDeploymentConfiguration.Prefix"/>
        /// </summary>
        public string Prefix { get; set; }

        /// <summary>
        /// See <see cref="ProxmoxGuestOSDeploymentConfiguration.PendingReboots"/>
        /// </summary>
        public string[] PendingReboots { get; set; }

        /// <summary>
        /// <see cref="VmConfigurationItem.CpuCount"/>
        /// </summary>
        public int CpuCount { get; set; }
		/// <summary>
		/// <see cref="VmConfigurationItem.CpuProcessor"/>
		/// </summary>
		public string CpuProcessor { get; set; }

		/// <summary>
		/// The preferred number of CPU sockets for the VMs
		/// </summary>
		public int PreferredCpuCount { get; set; }

        /// <summary>
        /// <see cref="VmConfigurationItem.RamSize"/>
        /// </summary>
        public int RamSizeMb { get; set; }

        /// <summary>
        /// The preferred RAM size for the VMs in GB
        /// </summary>
        public int PreferredRamSize { get; set; }

        /// <summary>
        /// <see cref="VmConfigurationItem.DiskSize"/>
        /// </summary>
        public ulong DiskMaxSizeBytes { get; set; }

        /// <summary>
        /// The default disk size for the VMs in GB
        /// </summary>
        public ulong PreferredDiskSize { get; set; }

        /// <summary>
        /// Gets or sets the specific SCSI hardware chipset to mimic on the virtual machine.
        /// </summary>
        public string ScsiHardware { get; set; }

        /// <summary>
        /// Gets or sets the specific network device driver to use for virtual network interfaces.
        /// </summary>
        public string NetworkModel { get; set; }

        /// <summary>
        /// Gets or sets whether virtio or the QEMU Guest Agent are enabled.
        /// </summary>
        public string VirtualMachineAgent { get; set; }

        /// <summary>
        /// Gets or sets the virtual machine's hardware family.
        /// </summary>
        public string VmHardwareModel { get; set; }

        /// <summary>
        /// Gets or sets the virtual machine's architecture.
        /// </summary>
        public string VmArchitecture { get; set; }

        /// <summary>
        /// Controls whether VM Memory Balloon device is enabled for virtual machine.
        /// </summary>
        public int VmMemoryBalloon { get; set; }

        /// <summary>
        /// Defines the virtual machine BIOS that will be used for virtual machine installed.
        /// </summary>
        public string VmBIOS { get; set; }

        /// <summary>
        /// Sets number of VM CPU sockets that will be used to create virtual machine.
        /// </summary>
        public int VmSockets { get; set; }

        /// <summary>
        /// Gets or sets OS type for the virtual machine being created.
        /// </summary>
        public string OStype { get; set; }

        /// <summary>
        /// See <see cref="VmConfigurationItem.Timeout"/>
        /// </summary>
        public int TimeoutInMinutes { get; set; }

        /// <summary>
        /// See <see cref="VmConfigurationItem.TimeZoneId"/>
        /// </summary>
        public string TimeZoneId { get; set; }

        /// <summary>
        /// See <see cref="VmConfigurationItem.LanguagePackTag"/>
        /// </summary>
        public string LanguagePackTag { get; set; }

        /// <summary>
        /// Gets or sets the administrator account name.
        /// </summary>
        public string AdministratorName { get; set; }

        /// <summary>
        /// See <see cref="VmConfigurationItem.AdministratorPassword"/>
        /// </summary>
        public SecureString AdministratorPassword { get; set; }

		/// <summary>
		/// The password used to create the DCSAdministrator user account
		/// for users to access the dashboard with.
		/// </summary>
		public SecureString DcsAdminPassword { get; set; }

		/// <summary>
		/// See <see cref="VmConfigurationItem.LicenseKey"/>
		/// </summary>
		public string LicenseKey { get; set; }

		/// <summary>
		/// Gets or sets the path of the sysprep ISO image.
		/// </summary>
		public string SysprepIsoPath { get; set; }

		/// <summary>
		/// See <see cref="VmConfigurationItem.PluginInstallerPath"/>
		/// </summary>
		public string PluginInstallerPath { get; set; }

        /// <summary>
        /// <see cref="VmConfigurationItem.Hypervisor"/>
        /// </summary>
        public ProxmoxHostConfiguration[] Hypervisors { get; set; }

        /// <summary>
        /// <see cref="VmConfigurationItem.WindowsVersion"/>
        /// </summary>
        public KnownWindowsVersion WindowsVersion { get; set; }

        /// <summary>
        /// Assign name to the Windows PE image within the winpe.wim file
        /// </summary>
        public string SysprepImageName { get; set; }

        /// <summary>
        /// <see cref="VmConfigurationItem.MirrorBandwidthWeight"/>
        /// </summary>
        public long MirrorBandwidthWeight { get; set; }

        /// <summary>
        /// <see cref="VmConfigurationItem.TargetBandwidthWeight"/>
        /// </summary>
        public long TargetBandwidthWeight { get; set; }

		/// <summary>
		/// See <see cref="VmConfigurationItem.Networks"/>
		/// </summary>
		public NetworkConfiguration[] Networks { get; set; }

		/// <summary>
		/// List of Host network bridges 
		/// </summary>
		public NetworkBridgeConfiguration[] NetworkBridges { get; set; }

		/// <summary>
		/// See <see cref="VmConfigurationItem.PhysicalAdapters"/>
		/// </summary>
		public PhysicalAdapterConfiguration[] PhysicalAdapters { get; set; }

		/// <summary>
		/// See <see cref="VmConfigurationItem.CustomPorts"/>
		/// </summary>
		public CustomPortConfiguration[] CustomPorts { get; set; }

		/// <summary>
		/// List of Hypervisor virtual ports
		/// </summary>
		public VirtualPortConfiguration[] VirtualPorts { get; set; }

		/// <summary>
		/// See <see cref="VmConfigurationItem.VirtualMachines"/>
		/// </summary>
		public VirtualMachineConfiguration[] VirtualMachines { get; set; }

		/// <summary>
		/// See <see cref="VmConfigurationItem.AvailableDisks"/>
		/// </summary>
		public DiskConfiguration[] AvailableDisks { get; set; }

		/// <summary>
		/// See <see cref="VmConfigurationItem.PoolSettings"/>
		/// </summary>
		public PoolConfiguration[] PoolSettings { get; set; }

        /// <summary>
        /// See <see cref="ProxmoxGuestOSDeploymentConfiguration.VMStorages"/>
        /// </summary>
        public StorageConfiguration[] VMStorages { get; set; }

        /// <summary>
        /// See <see cref="ProxmoxGuestOSDeploymentConfiguration.ISOStorages"/>
        /// </summary>
        public StorageConfiguration[] ISOStorages { get; set; }

        /// <summary>
		/// See <see cref="VmConfigurationItem.NetworkBindings"/>
		/// </summary>
		public NetworkBinding[] NetworkBindings { get; set; }

        /// <summary>
        /// See <see cref="GuestOsConfiguration{T,TXmlConfiguration}.Tasks"/>
        /// </summary>
        public DeploymentTask[] Tasks { get; set; }

		/// <summary>
		/// See <see cref="VmConfigurationItem.AutoCreatePool"/>
		/// </summary>
		public bool AutoCreatePool { get; set; }

		/// <summary>
		/// See <see cref="VmConfigurationItem.PinVmInitiatorIqn"/>
		/// </summary>
		public bool PinVmInitiatorIqn { get; set; }

		/// <summary>
		/// See <see cref="VmConfigurationItem.PinHostInitiatorIqn"/>
		/// </summary>
		public bool PinHostInitiatorIqn { get; set; }

		/// <summary>
		/// See <see cref="VmConfigurationItem.LogFolder"/>
		/// </summary>
		public string LogFolder { get; set; }

		/// <summary>
		/// See <see cref="VmConfigurationItem.UseOfflineNslookup"/>
		/// </summary>
		public bool SkipNslookupValidation { get; set; }

		/// <summary>
		/// Gets or sets whether the expert pool configuration popup has been shown.
		/// </summary>
		public bool ExpertPoolConfigPopupShown { get; set; }

		/// <summary>
		/// Gets or sets whether loading the expert pool configuration is enabled.
		/// </summary>
		public bool LoadExpertPoolConfigEnabled { get; set; }

		/// <summary>
		/// Gets or sets the XML configuration
		/// </summary>
		public TXmlConfiguration XmlConfiguration { get; set; }

        /// <summary>
        /// Gets or sets XML Configuration schemas
        /// </summary>
        public string[] XmlConfigurationSchemas { get; set; }

		/// <summary>
		/// See <see cref="IGuestOsConfiguration{TXmlConfiguration}.XmlConfigurationPath"/>
		/// </summary>
            string IGuestOsConfiguration<TXmlConfiguration>.XmlConfigurationPath
		{
			// Explicit interface implementation: the interface property is reachable only through
			// an IGuestOsConfiguration reference, and both accessors forward to the base class's
			// XmlConfigurationPath, so the two names always share one stored value.
			get => base.XmlConfigurationPath;
            set => base.XmlConfigurationPath = value;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Validates the whole configuration and returns any found validation issues.
        /// </summary>
        public virtual IEnumerable<ValidationResult> Validate()
        {
            //	Always warn that passwords will be stored in plain text.
            yield return new ValidationResult(nameof(AdministratorPassword), ProxmoxGuestOSResources.StorePasswordNote, ValidationResult.IssueSeverity.Warning);

			//	Validate CPU count
			if (CpuCount < MinCpuCount)
            {
                // The CPU checks are independent, so one value can raise several results; for
                // example CpuCount 0 with PreferredCpuCount 4 yields both the minimum error and
                // the preferred-count warning.
                var msg = string.Format(GuestOsResources.VmConfigMinCpuCount, MinCpuCount);
                yield return new ValidationResult(nameof(CpuCount), msg);
            }

			// Only a warning: a count below the preferred value still passes validation. If
			// PreferredCpuCount is zero or one, this can fire only together with the minimum
			// error.
			if (CpuCount < PreferredCpuCount)
			{
				var msg = string.Format(GuestOsResources.VmConfigPreferedCpuCount, PreferredCpuCount);
				yield return new ValidationResult(nameof(CpuCount), msg, ValidationResult.IssueSeverity.Warning);
			}

			// Counts above 240 are errors; no warning band sits above the preferred value.
			if (CpuCount > MaxCpuCount)
            {
                var msg = string.Format(GuestOsResources.VmConfigMaxCpuCount, MaxCpuCount);
                yield return new ValidationResult(nameof(CpuCount), msg);
            }

			//	Validate RAM size
			if (RamSizeMb < MinRamSize * 1024)
            {
                // RamSizeMb is in megabytes while MinRamSize is in gigabytes, so the bound is 2 *
                // 1024 = 2048 MB; a value of 2000 fails.
                var msg = string.Format(GuestOsResources.VmConfigMinRamSize, MinRamSize);
                yield return new ValidationResult(nameof(RamSizeMb), msg);
            }

			// PreferredRamSize is in gigabytes; with PreferredRamSize 8 any RamSizeMb below 8192
			// gets a warning but is still accepted.
			if (RamSizeMb < PreferredRamSize * 1024)
			{
				var msg = string.Format(GuestOsResources.VmConfigPreferedRamSize, PreferredRamSize);
				yield return new ValidationResult(nameof(RamSizeMb), msg, ValidationResult.IssueSeverity.Warning);
			}

			// MaxRamSize is in terabytes, so the limit is 12 * 1024 * 1024 = 12,582,912 MB, well
			// inside the int range of RamSizeMb.
			if (RamSizeMb > MaxRamSize * 1024 * 1024)
            {
                var msg = string.Format(GuestOsResources.VmConfigMaxRamSize, MaxRamSize);
                yield return new ValidationResult(nameof(RamSizeMb), msg);
            }

			//	Validate disk size
			if (DiskMaxSizeBytes < MinDiskSize * 1024 * 1024 * 1024)
            {
                // DiskMaxSizeBytes is in bytes and MinDiskSize in gigabytes, so the bound is 64 *
                // 1024^3 = 68,719,476,736 bytes.
                var msg = string.Format(GuestOsResources.VmConfigMinDiskSize, MinDiskSize);
                yield return new ValidationResult(nameof(DiskMaxSizeBytes), msg);
            }

			// PreferredDiskSize is in gigabytes; PreferredDiskSize 100 gives a warning threshold
			// of 107,374,182,400 bytes.
			if (DiskMaxSizeBytes < PreferredDiskSize * 1024 * 1024 * 1024)
			{
				var msg = string.Format(GuestOsResources.VmConfigPreferedDiskSize, PreferredDiskSize);
				yield return new ValidationResult(nameof(DiskMaxSizeBytes), msg, ValidationResult.IssueSeverity.Warning);
			}

			// MaxDiskSize is in terabytes: 64 * 1024^4 = 70,368,744,177,664 bytes is the largest
			// size accepted.
			if (DiskMaxSizeBytes > MaxDiskSize * 1024 * 1024 * 1024 * 1024)
            {
                var msg = string.Format(GuestOsResources.VmConfigMaxDiskSize, MaxDiskSize);
                yield return new ValidationResult(nameof(DiskMaxSizeBytes), msg);
            }

			//	Validate TZ and LCID
			if (string.IsNullOrEmpty(TimeZoneId))
            {
                // Null and empty ids are reported as unset, and the lookup below is skipped for
                // them.
                yield return new ValidationResult(nameof(TimeZoneId), GuestOsResources.VmConfigTimeZoneNotSet);
            }
			else if (!TimeZoneInfo.GetSystemTimeZones().Any(tz => tz.Id.Equals(TimeZoneId, StringComparison.OrdinalIgnoreCase)))
            {
                // The id is matched, ignoring case, against the time zones installed on the
                // machine running this validation, not on the VM being deployed.
                yield return new ValidationResult(nameof(TimeZoneId), GuestOsResources.VmConfigTimeZoneInvalid);
            }

            // Only the exact empty string counts as unset here; a null tag skips both checks and
            // yields no result for this property.
            if (string.Equals(LanguagePackTag, string.Empty)) {
                yield return new ValidationResult(nameof(LanguagePackTag), GuestOsResources.VmConfigLanguagePackTagNotSet);
            }
            else if (LanguagePackTag != null && !LanguagePack.SupportedPacks.Exists(x => x.LanguageTag == LanguagePackTag))
            {
                // The tag must equal one of LanguagePack.SupportedPacks' LanguageTag values with
                // ordinal, case-sensitive comparison.
                yield return new ValidationResult(nameof(LanguagePackTag), GuestOsResources.VmConfigLanguagePackTagInvalid);
            }

			//	Validate password complexity
			if (AdministratorPassword == null || AdministratorPassword.Length == 0)
            {
                // A null or zero-length password is reported as empty and is not passed to the
                // complexity check.
                yield return new ValidationResult(nameof(AdministratorPassword), Resources.EmptyPasswordMessage);
            }
			else if (!Validator.CheckPassword(AdministratorPassword.ToUnsecureString(), out var message))
            {
                // Both texts lose their trailing periods before being joined, so "Password too
                // weak." and "Needs a digit" become "Password too weak. Needs a digit." with
                // exactly one period at each break.
                var issue = Resources.PasswordComplexityMessage.TrimEnd('.') + ". " + message.TrimEnd('.') + ".";
                yield return new ValidationResult(nameof(AdministratorPassword), issue);
            }

            if (DcsAdminPassword == null || DcsAdminPassword.Length == 0)
            {
                // The second password gets the same empty and complexity checks as the
                // administrator password, each result tagged with this property's name.
                yield return new ValidationResult(nameof(DcsAdminPassword), Resources.EmptyPasswordMessage);
            }
            else if (!Validator.CheckPassword(DcsAdminPassword.ToUnsecureString(), out var message2))
            {
                var issue = Resources.PasswordComplexityMessage.TrimEnd('.') + ". " + message2.TrimEnd('.') + ".";
                yield return new ValidationResult(nameof(DcsAdminPassword), issue);
            }
            //	Validate external files
            if (!File.Exists(SysprepIsoPath))
            {
                // File.Exists returns false for null, empty or malformed paths as well as missing
                // files, so an unset path gets this same error.
                yield return new ValidationResult(nameof(SysprepIsoPath), GuestOsResources.VmConfigSysprepIsoPath);
            }

            if (!File.Exists(PluginInstallerPath))
            {
                // The installer path is checked for an existing file in the same way, and the
                // result is tagged with PluginInstallerPath.
                yield return new ValidationResult(nameof(PluginInstallerPath), GuestOsResources.VmConfigSysprepIsoPath);
            }

            //	Validate license key (just to check that it's been set)
            if (string.IsNullOrWhiteSpace(LicenseKey))
            {
                // A missing or whitespace-only key is only a warning, so a configuration without a
                // key can still pass.
                yield return new ValidationResult(nameof(LicenseKey), GuestOsResources.VmConfigLicenseKeyNotSet,
                        ValidationResult.IssueSeverity.Warning);
            }

            // Validate Hypervisors
            if (Hypervisors == null || Hypervisors.Length == 0)
            {
                // With no hosts the whole per-host block below is skipped, including the pool
                // settings checks.
                yield return new ValidationResult(nameof(Hypervisors), GuestOsResources.InvalidTargetHypervisors);
            }
            else
            {
                // Ids are compared ignoring case: "pve1" and "PVE1" give a length of 2 against 1
                // distinct id, so one duplicate error is yielded for the whole set.
                if (Hypervisors.Length != Hypervisors.Select(h => h.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count())
                {
                    yield return new ValidationResult(nameof(Hypervisors), GuestOsResources.DuplicateHypervisors);
                }

                // Hosts that name a VM storage device; compared below with the ISO list to check
                // both cover the same hosts.
                var vmStorageHosts = new List<ProxmoxHostConfiguration>();
                // Hosts that name an ISO storage device.
                var isoStorageHosts = new List<ProxmoxHostConfiguration>();
                // Computer names seen so far across all hosts, used to catch a VM name reused on a
                // second host.
                var usedStorageServerHostEntries = new List<string>();
                // Hosts are visited in name order, so their results come out grouped by host and
                // sorted by name whatever order Hypervisors is in.
                foreach (var hypervisor in Hypervisors.OrderBy(h => h.Name))
                {
                    //	Validate basic properties
                    var validationResult = hypervisor.Validate();
                    // Each host's own validation results are passed through before the
                    // cross-checks for that host.
                    foreach (var result in validationResult)
                    {
                        yield return result;
                    }

                    // Local disks are required only when pools are created automatically and an
                    // inventory is present to ask.
                    if (AutoCreatePool && Inventory != null)
                    {
                        //	Check if storage is generated for selected Host
                        var availableStorage = Inventory.GetItems<PhysicalDiskDrive>(hypervisor.Id);
                        // Disks are looked up by the host's Id; an empty result means no disk
                        // could back a pool on that host.
                        if (!availableStorage.Any())
                        {
                            var validationError = string.Format(GuestOsResources.StorageConfigNoAvailableDisks, hypervisor.Name);
                            // The property name is the resource key's name, used as a grouping tag
                            // rather than a property of this class.
                            yield return new ValidationResult(nameof(GuestOsResources.AvailableStorage), validationError);
                        }
                    }

                    //	Check for duplicate entries in the storage server host list. We cannot target multiple VMs on the same host.
                    if (usedStorageServerHostEntries.Contains(hypervisor.ComputerName, StringComparer.OrdinalIgnoreCase))
                    {
                        // The first host to use a computer name claims it; every later host with
                        // the same name, ignoring case, gets its own error.
                        string message = string.Format(GuestOsResources.InvalidStorageServerName, hypervisor.ComputerName);
                        yield return new ValidationResult(nameof(hypervisor.ComputerName), message);
                    }
                    else
                    {
                        // Recorded only on first use so a third duplicate is still compared
                        // against the original entry.
                        usedStorageServerHostEntries.Add(hypervisor.ComputerName);
                    }

                    //	ValidateAdapters
                    var adapters = PhysicalAdapters?.Where(a => a.HypervisorId == hypervisor.Id).ToArray();
                    // A null PhysicalAdapters list and a list with no adapters for this host are
                    // both reported as no adapters available.
                    if (adapters == null || adapters.Length == 0)
                    {
                        var message = string.Format(ProxmoxGuestOSResources.NetConfigPhysicalAdaptersNotAvailable, hypervisor.Name);
                        yield return new ValidationResult(nameof(GuestOsResources.NetworkSettingsTag), message);
                    }
                    else
                    {
                        //	ValidateAdapters
                        foreach (var adapter in adapters)
                        {
                            // An inactive adapter is only a warning here; the later binding checks
                            // turn it into an error once a network actually uses its bridge.
                            if (!adapter.IsActive)
                            {
                                //	Warning if the selected adapter is not up.
                                var message = string.Format(ProxmoxGuestOSResources.NetConfigPhysicalAdapterNotActive, adapter.Name, hypervisor.Name);
                                yield return new ValidationResult(nameof(GuestOsResources.NetworkSettingsTag), message, ValidationResult.IssueSeverity.Warning);
                            }
                        }
                    }

                    //	Validate Network Bridges
                    var netBridges = NetworkBridges?.Where(nBridge => nBridge.HypervisorId == hypervisor.Id).ToArray();
                    // Every host needs at least one bridge entry; a null NetworkBridges list
                    // counts as none.
                    if (netBridges == null || netBridges.Length == 0)
                    {
                        var message = string.Format(ProxmoxGuestOSResources.NetConfignBridgesNotSet, hypervisor.Name);
                        yield return new ValidationResult(nameof(GuestOsResources.NetworkSettingsTag), message);
                    }
                    else
                    {
                        // Bridge names are tracked per host, so the same name on two different
                        // hosts is allowed.
                        var bridgeNames = new List<string>();

                        foreach (var netBridge in netBridges)
                        {
                            //	Validate basic properties
                            validationResult = netBridge.Validate();
                            // Each bridge's own validation results are passed through first.
                            foreach (var result in validationResult)
                            {
                                yield return result;
                            }
                            // Adapters belong to a bridge when their NetworkBridgeId equals the
                            // bridge Id, ignoring case; all adapters are searched, not only this
                            // host's.
                            var physicalAdapters = PhysicalAdapters.Where(adapter => netBridge.Id.Equals(adapter.NetworkBridgeId, StringComparison.OrdinalIgnoreCase));
                            // A bridge with no adapter attached is an error.
                            if (physicalAdapters.Count() == 0)
                            {
                                var message = string.Format(ProxmoxGuestOSResources.NetConfigBridgeNicNotFound, netBridge.Name, hypervisor.Name);
                                yield return new ValidationResult(nameof(GuestOsResources.NetworkSettingsTag), message);
                            }
                            else if (physicalAdapters.Any(a => a.IsPreconfigured))
                            {
                                //	Warning if the selected adapter is preconfigureed.
                                var message = string.Format(ProxmoxGuestOSResources.NetConfigBridgeNicIsPreconfigured, netBridge.Name, hypervisor.Name);
                                // A bridge over a preconfigured adapter is reported at Message
                                // severity, which is informational and does not block like an
                                // error.
                                yield return new ValidationResult(nameof(GuestOsResources.NetworkSettingsTag), message, ValidationResult.IssueSeverity.Message);
                            }

                            //	Validate basic properties
                            if (!IsValidProxmoxBridgeName(netBridge.Name))
                            {
                                // The name must fit the Proxmox rule checked by
                                // IsValidProxmoxBridgeName; for example "vmbr0" passes and
                                // "vmbr.0" fails.
                                var message = string.Format(ProxmoxGuestOSResources.NetConfigInvalidnetBridgeName, netBridge.Name, hypervisor.Name);
                                yield return new ValidationResult(nameof(GuestOsResources.NetworkSettingsTag), message);
                            }

                            //	Validate network bridge names
                            if (bridgeNames.Contains(netBridge.Name, StringComparer.OrdinalIgnoreCase))
                            {
                                // The first bridge with a name claims it; each later one on the
                                // same host with that name, ignoring case, is reported.
                                var message = string.Format(ProxmoxGuestOSResources.NetConfigDuplicatenetBridgeName, netBridge.Name);
                                yield return new ValidationResult(nameof(GuestOsResources.NetworkSettingsTag), message);
                            }
                            else
                            {
                                // Only the first occurrence is recorded, so every later duplicate
                                // is compared against it.
                                bridgeNames.Add(netBridge.Name);
                            }
                        }
                    }
                    // First network pass for this host: a bridge may carry at most one Target
                    // network.
                    if (Networks != null)
                    {
                        //	Validate that no physical adapter is used twice for Targetss
                        var netBridgePeers = NetworkBridges.Where(s => s.HypervisorId == hypervisor.Id).ToDictionary(s => s.Id, s => false);
                        // Keyed by this host's bridge Ids, each starting false and set true once a
                        // Target network takes that bridge.
                        foreach (var network in Networks)
                        {
                            // The binding is matched by exact network name and host Id; with no
                            // NetworkBindings the result is null.
                            var binding = NetworkBindings?.FirstOrDefault(b => b.NetworkName == network.Name && b.HypervisorId == hypervisor.Id);

                            // A missing binding or one without a bridge Id is reported, and the
                            // network is skipped for the remaining checks on this host.
                            if (string.IsNullOrEmpty(binding?.NetworkBridgeId))
                            {
                                var message = string.Format(ProxmoxGuestOSResources.NetConfigNetworkBridgeNotFound, network.Name, hypervisor.Id);
                                yield return new ValidationResult(nameof(GuestOsResources.NetworkSettingsTag), message);
                                // Skipping here keeps the dictionary lookup below from running
                                // without a bridge Id.
                                continue;
                            }

                            // Only Target networks claim a bridge; Management and Mirror networks
                            // may share one.
                            if (network.NetworkType == NetworkType.Target)
                            {
                                // For example two Target networks T1 and T2 both bound to bridge
                                // B: T1 marks B as taken and T2 gets this error.
                                if (netBridgePeers[binding.NetworkBridgeId])
                                {
                                    // Looks up the bridge's display name for the message.
                                    var bridgeNotBoundRelatedtoTarget = NetworkBridges.First(nb => nb.Id.Equals(binding.NetworkBridgeId) ).Name;
                                    var message = string.Format(ProxmoxGuestOSResources.NetConfigTargetNetworkBridgeAlreadyUsed, bridgeNotBoundRelatedtoTarget, network.Name, hypervisor.Id);
                                    yield return new ValidationResult(nameof(GuestOsResources.NetworkSettingsTag), message);
                                    // The bridge stays marked by its first Target network.
                                    continue;
                                }
                                // Marks the bridge as taken for any later Target network on this
                                // host.
                                netBridgePeers[binding.NetworkBridgeId] = true;
                            }
                        }
                    }

                    // Second network pass for this host: the bridge each network is bound to must
                    // be usable now.
                    if (Networks != null)
                    {
                        foreach (var network in Networks)
                        {
                            //	Ensure that the preselected NetworkBridge for the network exists and is still active
                            //	It is possible that the hypervisor was made unavailable (due to loss of connection, or reboot) since the last
                            //	ValidateAdapters call
                            var binding = NetworkBindings?.FirstOrDefault(b => b.NetworkName == network.Name && b.HypervisorId == hypervisor.Id);

                            // Missing bindings were already reported in the first pass, so they
                            // are skipped silently here.
                            if (string.IsNullOrEmpty(binding?.NetworkBridgeId))
                            {
                                continue;
                            }
                            
                            // The bound bridge must exist among NetworkBridges for this same host;
                            // First throws when it does not.
                            var netBridge = NetworkBridges.First(nb => nb.Id.Equals(binding.NetworkBridgeId) && nb.HypervisorId.Equals(hypervisor.Id));
                            // Adapters attached to the bound bridge, matched by bridge Id ignoring
                            // case.
                            var nbAdapters = PhysicalAdapters.Where(adapter => netBridge.Id.Equals(adapter.NetworkBridgeId, StringComparison.OrdinalIgnoreCase));

                            // Unlike the warning in the adapter check, an inactive adapter under a
                            // bridge in use is an error.
                            if (nbAdapters.Count() != 0 && nbAdapters.Where(a => !a.IsActive).Any())
                            {
                                //	Fail (not just warn) if the selected network bridge exists, but not is up - this is a problem.
                                var ifList = string.Join(",", nbAdapters.Where(a => !a.IsActive).Select(a => a.Name));
                                // The inactive adapter names are joined with commas, for example
                                // "eno1,eno2", and placed into the message.
                                var message = string.Format(ProxmoxGuestOSResources.NetConfigNetworkBridgeNicNotActive, netBridge.Name, network.Name, hypervisor.Name, ifList);
                                yield return new ValidationResult(nameof(GuestOsResources.NetworkSettingsTag), message);
                            }

                            // An existing, read-only bridge that is not active is an error, since
                            // it is used as it stands.
                            if ((netBridge.IsReadOnly && !netBridge.IsActive))
                            {
                                //	Fail (not just warn) if the selected network bridge exists, but not active and not used - this is a problem.
                                var message = string.Format(ProxmoxGuestOSResources.NetConfigNetworkBridgeIsNotActive, netBridge.Name, network.Name, hypervisor.Name);
                                // Both this and the adapter error can be reported for the same
                                // bridge and network.
                                yield return new ValidationResult(nameof(GuestOsResources.NetworkSettingsTag), message);
                            }
                        }
                    }
                    // Hosts that chose a VM storage device are collected for the storage checks
                    // after the loop.
                    if (hypervisor.TargetVMStorageDevice != null)
                    {
                        vmStorageHosts.Add(hypervisor);
                    }
                    // Hosts that chose an ISO storage device are collected likewise.
                    if (hypervisor.TargetISOStorageDevice != null)
                    {
                        isoStorageHosts.Add(hypervisor);
                    }
                }
                // Both kinds of storage must be chosen on at least one host; each missing kind
                // yields its own error.
                if (vmStorageHosts.Count() == 0 || isoStorageHosts.Count() == 0)
                {
                    if (vmStorageHosts.Count() == 0)
                    {
                        // No host names a VM storage device.
                        yield return new ValidationResult(nameof(Hypervisors), ProxmoxGuestOSResources.HostConfigNoVmHosts);
                    }
                    if (isoStorageHosts.Count() == 0)
                    {
                        // No host names an ISO storage device.
                        yield return new ValidationResult(nameof(Hypervisors), ProxmoxGuestOSResources.HostConfigNoIsoHosts);
                    }
                }
                else if (!vmStorageHosts.Select(h => h.Name).OrderBy(id => id).SequenceEqual(isoStorageHosts.Select(h => h.Name).OrderBy(id => id)))
                {
                    // The two host name lists are sorted and must match exactly; for example VM
                    // storage on A and B with ISO storage only on A is a mismatch.
                    yield return new ValidationResult(nameof(Hypervisors), ProxmoxGuestOSResources.StorageHostsMismatch);
                }
                else
                {
                    // The per-device checks run only when both lists are present and cover the
                    // same hosts.
                    foreach (var vmTarget in vmStorageHosts)
                    {
                        // Stays null when no VM storages are known, which reports the device as
                        // missing.
                        StorageConfiguration vMStorage = null;
                        if (VMStorages != null)
                        {
                            // Storages are matched on HypervisorId equal to the host's Name and on
                            // the device name; SingleOrDefault throws if two entries match.
                            vMStorage = VMStorages.SingleOrDefault(x => x.HypervisorId.Equals(vmTarget.Name) && x.Name.Equals(vmTarget.TargetVMStorageDevice.Name));
                        }
                        if (vMStorage == null)
                        {
                            // This message text is built inline rather than taken from resources.
                            var message = $"VM storage device {vmTarget.TargetVMStorageDevice.Name} on host {vmTarget.Name} does not exist";
                            // One error for each host whose chosen VM storage device is not found.
                            yield return new ValidationResult(nameof(Hypervisors), message);
                        }
                    }
                    // ISO storage devices get the same check against ISOStorages.
                    foreach (var isoTarget in isoStorageHosts)
                    {
                        // Stays null when no ISO storages are known, which reports the device as
                        // missing.
                        StorageConfiguration isoStorage = null;
                        if (ISOStorages != null)
                        {
                            // Matched on host Name and device name, with the same SingleOrDefault
                            // rule.
                            isoStorage = ISOStorages.SingleOrDefault(x => x.HypervisorId.Equals(isoTarget.Name) && x.Name.Equals(isoTarget.TargetISOStorageDevice.Name));
                        }
                        if (isoStorage == null)
                        {
                            // This message text is built inline rather than taken from resources.
                            var message = $"ISO storage device {isoTarget.TargetISOStorageDevice.Name} on host {isoTarget.Name} does not exist";
                            // One error for each host whose chosen ISO storage device is not
                            // found.
                            yield return new ValidationResult(nameof(Hypervisors), message);
                        }
                    }
                }

                //  Validate pool settings
                if (AutoCreatePool)
                {
                    // Automatic pool creation needs at least one pool entry.
                    if (PoolSettings == null || PoolSettings.Length == 0)
                    {
                        // This message text is a literal rather than a resource.
                        yield return new ValidationResult(nameof(ProxmoxGuestOSResources.PoolSettingsTag), "Pool settings not set");
                    }
                    else
                    {
                        // Each pool validates itself and its results are passed through.
                        foreach (var pool in PoolSettings)
                        {
                            var vr = pool.Validate();

                            // Pool results are yielded in PoolSettings order.
                            foreach (var result in vr)
                            {
                                yield return result;
                            }
                        }
                    }
                }
            }

            //	Validate networks
            if (Networks == null || Networks.Length == 0)
			{
				// With no networks, this single error is the last result.
				yield return new ValidationResult(nameof(ProxmoxGuestOSResources.NetworkSettingsTag), ProxmoxGuestOSResources.NetConfigNetworksNotSet);
				// Ends the enumeration, so none of the network checks below run when Networks is
				// null or empty.
				yield break;
            }

            // At least one Management network must be defined.
            if (Networks.Where(n => n.NetworkType.Equals(NetworkType.Management)).Count() <= 0)
            {
                // The resource text is used as it is, since no arguments are passed to
                // string.Format.
                var msg = string.Format(ProxmoxGuestOSResources.NetConfigManagementPortsNotFound);
                // Reported once, however many networks of other types exist.
                yield return new ValidationResult(nameof(ProxmoxGuestOSResources.NetworkSettingsTag), msg);
            }

            // Seeded with every DNS server and default gateway of every network; static and
            // initiator IPs are added below, so each of them must differ from all of these and
            // from each other.
            var usedDnsGateways = new List<IPAddress>();
			// All networks are scanned first so that a static IP clashes with a gateway even when
			// the gateway's network comes later in the list.
			foreach (var network in Networks)
			{
				if (network.DnsServers != null)
				{
                    // DNS servers are added as they are, so a server shared by two networks
                    // appears twice without causing a result.
                    usedDnsGateways.AddRange(network.DnsServers);
				}

				if (network.DefaultGateway != null)
				{
                    // The gateway is taken from each network that has one, not only from
                    // Management networks.
                    usedDnsGateways.Add(network.DefaultGateway);
				}
			}

			//	Check for duplicate network names
			var usedNetworkNames = new List<string>();
            //	Check for overlapping networks
            var usedNetworks = new List<IPNetwork>();

			// Main network pass; results for each network are yielded in Networks order.
			foreach (var network in Networks)
			{
				//	Validate basic properties
				var validationResult = network.Validate();
				
                // Each network's own validation results come first.
                foreach (var result in validationResult)
                {
                    yield return result;
                }

				//	Verify that the network name is not a duplicate
				if (usedNetworkNames.Contains(network.Name, StringComparer.OrdinalIgnoreCase))
				{
					// The first network claims a name; later ones with the same name, ignoring
					// case, are errors.
					var message = string.Format(ProxmoxGuestOSResources.NetConfigInvalidNetworkName, network.Name);
					yield return new ValidationResult(nameof(ProxmoxGuestOSResources.NetworkSettingsTag), message);
				}
				else
				{
					//  For Hypervisor
					usedNetworkNames.Add(network.Name);
				}

				//	Validate no overlaps
				IPNetwork ipNet = null;
				// Networks without an address skip the overlap check, and ipNet stays null so
				// range checks below fail for them.
				if (network.Network != null)
				{
					// Built from the network address and prefix length; each earlier network it
					// overlaps yields one message, so overlapping two earlier networks gives two
					// errors.
					ipNet = new IPNetwork(network.Network, network.Cidr);
					// Compared only with networks earlier in the list, so each overlapping pair is
					// reported once, on the later network.
					foreach (var n in usedNetworks.Where(n => ipNet.Overlap(n)))
					{
						var message = string.Format(ProxmoxGuestOSResources.NetConfigNetworkOverlap, network.Name);
						yield return new ValidationResult(nameof(ProxmoxGuestOSResources.NetworkSettingsTag), message);
					}
					// Added after the comparison so the network is not compared with itself.
					usedNetworks.Add(ipNet);
				}

				// Management networks also need DNS and a gateway inside their own range.
				if (network.NetworkType.Equals(NetworkType.Management))
				{
					//	Validate that a DNS server has been selected
					if (network.DnsServers == null || network.DnsServers.Count() == 0)
					{
						// A null or empty DNS list is an error for a Management network.
						var message = string.Format(ProxmoxGuestOSResources.NetConfigDnsNotSet, network.Name);
						yield return new ValidationResult(nameof(ProxmoxGuestOSResources.NetworkSettingsTag), message);
					}

					//	Validate that a gateway has been selected
					if (network.DefaultGateway == null)
					{
						// A missing gateway is an error for a Management network.
						var message = string.Format(ProxmoxGuestOSResources.NetConfigDefaultGatewayNotSet, network.Name);
						yield return new ValidationResult(nameof(ProxmoxGuestOSResources.NetworkSettingsTag), message);
					}

					//	Validate that the gateway is in the right range
					if (network.DefaultGateway != null && (ipNet == null || !ipNet.Contains(network.DefaultGateway, false)))
					{
						// A gateway outside the network, or on a network with no address, is
						// reported with the address, netmask and name in the message.
						var message = string.Format(ProxmoxGuestOSResources.NetConfigGatewayNotInRange, network.DefaultGateway, network.Network, network.Netmask, network.Name);
						yield return new ValidationResult(nameof(ProxmoxGuestOSResources.NetworkSettingsTag), message);
					}
				}

				// Static port checks need both the hosts and the custom ports.
				if (Hypervisors != null  && CustomPorts!=null)
				{
					// Every host is checked for a custom port on the current network.
					foreach (var hypervisor in Hypervisors)
					{
						// A port is matched by exact network name and host Id; hosts without one
						// are skipped.
						var customPort = CustomPorts?.FirstOrDefault(cp => cp.NetworkName == network.Name && cp.HypervisorId == hypervisor.Id);

						// Only ports in expert mode carry addresses to check.
						if (customPort?.UseExpertMode == true)
						{
							//	Verify that the IP address is in the right range
							if (customPort?.IpAddress == null)
							{
								// Expert mode without a static IP is an error.
								var message = string.Format(ProxmoxGuestOSResources.NetConfigStaticIpNotFound, network.Name, hypervisor.Name);
								yield return new ValidationResult(nameof(ProxmoxGuestOSResources.NetworkSettingsTag), message);
							}
							else 
							{
								// The IP must lie inside the network; with no network address
								// every IP is out of range.
								if (ipNet == null || !ipNet.Contains(customPort.IpAddress, true))
								{
									//	IP Out of range!
									var message = string.Format(ProxmoxGuestOSResources.NetConfigStaticIpOutOfRange, network.Name, hypervisor.Name);
									// Out-of-range addresses are reported but still go through the
									// uniqueness check.
									yield return new ValidationResult(nameof(ProxmoxGuestOSResources.NetworkSettingsTag), message);
								}

								//	Verify that the IP address is unique
								if (usedDnsGateways.Contains(customPort.IpAddress))
								{
									var message = string.Format(ProxmoxGuestOSResources.NetConfigStaticIpNotUnique, network.Name, hypervisor.Name);
									yield return new ValidationResult(nameof(ProxmoxGuestOSResources.NetworkSettingsTag), message);
								}
								else
								{
									// Recorded so later ports on any network are compared against
									// it.
									usedDnsGateways.Add(customPort.IpAddress);
								}
							}

							//	Validate initiator IPs
							if (network.NetworkType.Equals(NetworkType.Target))
							{
								// Target networks also need an initiator IP on each expert-mode
								// port.
								if (customPort?.InitiatorIP == null)
								{
									// Missing initiator IP is an error.
									var message = string.Format(ProxmoxGuestOSResources.NetConfigInitiatorIpNotFound, network.Name, hypervisor.Name);
									yield return new ValidationResult(nameof(ProxmoxGuestOSResources.NetworkSettingsTag), message);
								}
								else
								{
									// The initiator IP must lie inside the same network as the
									// port.
									if (ipNet == null || !ipNet.Contains(customPort.InitiatorIP, true))
									{
										var message = string.Format(ProxmoxGuestOSResources.NetConfigInitiatorIpOutOfRange, network.Name, hypervisor.Name);
										// Out-of-range initiator IPs are still checked for
										// uniqueness below.
										yield return new ValidationResult(nameof(ProxmoxGuestOSResources.NetworkSettingsTag), message);
									}

									//	Verify that the IP address is unique
									if (usedDnsGateways.Contains(customPort.InitiatorIP))
									{
										// The initiator IP must also differ from the DNS servers,
										// gateways and every IP taken so far.
										var message = string.Format(ProxmoxGuestOSResources.NetConfigInitiatorIpNotUnique, network.Name, hypervisor.Name);
										yield return new ValidationResult(nameof(ProxmoxGuestOSResources.NetworkSettingsTag), message);
									}
									else
									{
										// Recorded as used for the checks that follow.
										usedDnsGateways.Add(customPort.InitiatorIP);
									}
								}
							}

							//	Validate VLAN ID
							if (customPort?.VlanId == null && CustomPorts.Any(cp => cp.NetworkName == network.Name && cp?.VlanId != null))
							{
								// VLAN use must be consistent: if any port for this network has a
								// VLAN id, a port for it without one is an error.
								var message = string.Format(ProxmoxGuestOSResources.NetConfigVlanIdNotFound, network.Name, hypervisor.Name);
								yield return new ValidationResult(nameof(ProxmoxGuestOSResources.NetworkSettingsTag), message);
							}

							// VLAN ids must lie between 0 and 4094 inclusive; for example 4095 is
							// out of range.
							if (customPort?.VlanId != null && !(customPort.VlanId >= 0 && customPort.VlanId <= 4094))
							{
								var message = string.Format(ProxmoxGuestOSResources.NetConfigVlanIdOutOfRange, network.Name, hypervisor.Name);
								// Reported once for each port whose VLAN id is outside that range.
								yield return new ValidationResult(nameof(ProxmoxGuestOSResources.NetworkSettingsTag), message);
							}
						}
					}
				}
			}
        }

		/// <summary>
		/// See <see cref="IConfigurationObject.Restore"/>
		/// </summary>
		public override bool Restore(string name, string value)
		{
			//	Try base implementation
			if (base.Restore(name, value))
			{
                // Names the base class restores are handled there first, so a case below that the
                // base also knows is never reached.
                return true;
			}

			//	Try extended implementation
			switch (name)
			{
				// Each case parses one stored value into its property; the object arrays use
				// RestoreObjectArray for their element type.
				case nameof(Hypervisors):
					Hypervisors = value.RestoreObjectArray<ProxmoxHostConfiguration>();
					break;

                case nameof(ProductType):
                    // Strings are read back with RestoreString.
                    ProductType = value.RestoreString();
                    break;

                case nameof(ServerGroupConnection):
                    // The connection data is read back as a whole object.
                    ServerGroupConnection = value.RestoreObject<StorableConnectionData>();
                    break;
                case nameof(Prefix):
                    Prefix = value.RestoreString();
                    break;

                case nameof(CpuCount):
                    // Numbers and flags are read back with RestoreValue of the property's type.
                    CpuCount = value.RestoreValue<int>();
                    break;

                case nameof(CpuProcessor):
                    CpuProcessor = value.RestoreString();
                    break;

                case nameof(PreferredCpuCount):
					PreferredCpuCount = value.RestoreValue<int>();
					break;

				case nameof(RamSizeMb):
                    RamSizeMb = value.RestoreValue<int>();
                    break;

				case nameof(PreferredRamSize):
					PreferredRamSize = value.RestoreValue<int>();
					break;

                case nameof(DiskMaxSizeBytes):
                    // The disk size is stored in bytes as a ulong, matching Store.
                    DiskMaxSizeBytes = value.RestoreValue<ulong>();
                    break;

				case nameof(PreferredDiskSize):
					PreferredDiskSize = value.RestoreValue<ulong>();
					break;

                case nameof(ScsiHardware):
                    ScsiHardware = value.RestoreString();
                    break;

                case nameof(NetworkModel):
                    NetworkModel = value.RestoreString();
                    break;

                case nameof(VirtualMachineAgent):
                    VirtualMachineAgent = value.RestoreString();
                    break;

                case nameof(VmHardwareModel):
                    VmHardwareModel = value.RestoreString();
                    break;

                case nameof(VmArchitecture):
                    VmArchitecture = value.RestoreString();
                    break;

                case nameof(VmMemoryBalloon):
                    VmMemoryBalloon = value.RestoreValue<int>();
                    break;

                case nameof(VmBIOS):
                    VmBIOS = value.RestoreString();
                    break;

                case nameof(VmSockets):
                    VmSockets = value.RestoreValue<int>();
                    break;

                case nameof(OStype):
                    OStype = value.RestoreString();
                    break;

				case nameof(TimeoutInMinutes):
                    TimeoutInMinutes = value.RestoreValue<int>();
                    break;

				case nameof(TimeZoneId):
                    TimeZoneId = value.RestoreString();
                    break;

                case nameof(LanguagePackTag):
                    LanguagePackTag = value.RestoreString();
                    break;

                case nameof(AdministratorName):
					AdministratorName = value.RestoreString();
					break;

				case nameof(AdministratorPassword):
				{
					// The password is stored as a SecureStorableString object; its plain Value is
					// wrapped into a SecureString through NetworkCredential.
					var ssData = value.RestoreObject<SecureStorableString>();
					// NetworkCredential's SecurePassword gives a SecureString built from the plain
					// text; the user name is left empty.
					AdministratorPassword = new NetworkCredential(string.Empty, ssData.Value).SecurePassword;
					break;
				}

				case nameof(DcsAdminPassword):
				{
					// The dashboard password is read back the same way as the administrator
					// password.
					var ssData = value.RestoreObject<SecureStorableString>();
					DcsAdminPassword = new NetworkCredential(string.Empty, ssData.Value).SecurePassword;
					break;
				}

				case nameof(LicenseKey):
					LicenseKey = value.RestoreString();
					break;

                case nameof(SysprepIsoPath):
                    SysprepIsoPath = value.RestoreString();
                    break;

                case nameof(PluginInstallerPath):
                    PluginInstallerPath = value.RestoreString();
                    break;

                case nameof(WindowsVersion):
                    // The Windows version is stored as its integer value and cast back to the
                    // enum.
                    WindowsVersion = (KnownWindowsVersion)value.RestoreValue<int>();
                    break;

                case nameof(SysprepImageName):
                    SysprepImageName = value.RestoreString();
                    break;

                case nameof(MirrorBandwidthWeight):
                    MirrorBandwidthWeight = value.RestoreValue<long>();
                    break;

				case nameof(TargetBandwidthWeight):
					TargetBandwidthWeight = value.RestoreValue<long>();
					break;

				case nameof(AutoCreatePool):
					AutoCreatePool = value.RestoreValue<bool>();
					break;

				case nameof(PinVmInitiatorIqn):
					PinVmInitiatorIqn = value.RestoreValue<bool>();
					break;

				case nameof(PinHostInitiatorIqn):
					PinHostInitiatorIqn = value.RestoreValue<bool>();
					break;

                case nameof(Networks):
					Networks = value.RestoreObjectArray<NetworkConfiguration>();
					break;

                case nameof(NetworkBridges):
                    NetworkBridges = value.RestoreObjectArray<NetworkBridgeConfiguration>();
                    break;

                case nameof(PhysicalAdapters):
					PhysicalAdapters = value.RestoreObjectArray<PhysicalAdapterConfiguration>();
					break;

				case nameof(CustomPorts):
					CustomPorts = value.RestoreObjectArray<CustomPortConfiguration>();
					break;

                // Host ports and VM ports are stored under separate keys; each case puts its
                // restored ports before whatever VirtualPorts already holds.
                case "HostVirtualPorts":
                    HostPortConfiguration[] hostPorts = value.RestoreObjectArray<HostPortConfiguration>();
                    List<VirtualPortConfiguration> vPorts = new List<VirtualPortConfiguration>();
                    // For example restoring host ports [h1] and then VM ports [v1] gives
                    // VirtualPorts [v1, h1].
                    vPorts.AddRange(hostPorts);
                    if (VirtualPorts != null)
                    {
                        vPorts.AddRange(VirtualPorts);
                    }
                    // Replaces the array so the combined list becomes the new VirtualPorts.
                    VirtualPorts = vPorts.ToArray();
                    break;

                // VM ports are merged ahead of any ports already restored, the same way as host
                // ports.
                case "VirtualMachineVirtualPorts":
                    VirtualMachinePortConfiguration[] vmPorts = value.RestoreObjectArray<VirtualMachinePortConfiguration>();
                    List<VirtualPortConfiguration> vPotcs = new List<VirtualPortConfiguration>();
                    vPotcs.AddRange(vmPorts);
                    if (VirtualPorts != null)
                    {
                        vPotcs.AddRange(VirtualPorts);
                    }
                    // Replaces the array with the merged list.
                    VirtualPorts = vPotcs.ToArray();
                    break;

                case nameof(VirtualMachines):
					VirtualMachines = value.RestoreObjectArray<VirtualMachineConfiguration>();
					break;

				case nameof(AvailableDisks):
					AvailableDisks = value.RestoreObjectArray<DiskConfiguration>();
					break;

				case nameof(PoolSettings):
					PoolSettings = value.RestoreObjectArray<PoolConfiguration>();
					break;

				case nameof(NetworkBindings):
					NetworkBindings = value.RestoreObjectArray<NetworkBinding>();
					break;

                case nameof(VMStorages):
                    VMStorages = value.RestoreObjectArray<StorageConfiguration>();
                    break;

                case nameof(ISOStorages):
                    ISOStorages = value.RestoreObjectArray<StorageConfiguration>();
                    break;

				case nameof(LogFolder):
					LogFolder = value.RestoreString();
					break;

				case nameof(SkipNslookupValidation):
					SkipNslookupValidation = value.RestoreValue<bool>();
					break;

				case nameof(ExpertPoolConfigPopupShown):
					ExpertPoolConfigPopupShown = value.RestoreValue<bool>();
					break;

				case nameof(LoadExpertPoolConfigEnabled):
					LoadExpertPoolConfigEnabled = value.RestoreValue<bool>();
					break;

				default:
					// An unknown name returns false so the caller knows no property took the
					// value.
					return false;
			}

			//	Have a restored value
			return true;
		}

		/// <summary>
		/// See <see cref="IConfigurationObject.Store"/>
		/// </summary>
		public override void Store(StringBuilder storage)
		{
			//	Try base implementation
			base.Store(storage);

			// Hypervisors are written only when set, while most other arrays below are passed to
			// StoreObjectArray even when null.
			if (Hypervisors != null)
			{
				storage.StoreObjectArray(nameof(Hypervisors), Hypervisors);
			}

            // Strings and plain values are written under the property's own name so Restore can
            // match them by the same name.
            storage.StoreString(nameof(ProductType), ProductType);

            if (ServerGroupConnection != null)
            {
                storage.StoreObject(nameof(ServerGroupConnection), ServerGroupConnection);
            }
            storage.StoreString(nameof(Prefix), Prefix);

            storage.StoreValue(nameof(CpuCount), CpuCount);

            storage.StoreString(nameof(CpuProcessor), CpuProcessor);

            storage.StoreValue(nameof(PreferredCpuCount), PreferredCpuCount);

            storage.StoreValue(nameof(RamSizeMb), RamSizeMb);

            storage.StoreValue(nameof(PreferredRamSize), PreferredRamSize);

            storage.StoreValue(nameof(DiskMaxSizeBytes), DiskMaxSizeBytes);

			storage.StoreValue(nameof(PreferredDiskSize), PreferredDiskSize);

            storage.StoreString(nameof(ScsiHardware), ScsiHardware);

            storage.StoreString(nameof(NetworkModel), NetworkModel);

            storage.StoreString(nameof(VirtualMachineAgent), VirtualMachineAgent);

            storage.StoreString(nameof(VmHardwareModel), VmHardwareModel);

            storage.StoreString(nameof(VmArchitecture), VmArchitecture);

            storage.StoreValue(nameof(VmMemoryBalloon), VmMemoryBalloon);

            storage.StoreString(nameof(VmBIOS), VmBIOS);

            storage.StoreValue(nameof(VmSockets), VmSockets);

            storage.StoreString(nameof(OStype), OStype);

            storage.StoreValue(nameof(TimeoutInMinutes), TimeoutInMinutes);

            storage.StoreString(nameof(TimeZoneId), TimeZoneId);

            storage.StoreString(nameof(LanguagePackTag), LanguagePackTag);

            storage.StoreString(nameof(AdministratorName), AdministratorName);

			// Each password is written as a SecureStorableString holding its plain text, which
			// matches the plain-text warning Validate always yields.
			if (AdministratorPassword != null)
			{
				var sStrData = new SecureStorableString
				{
					Value = AdministratorPassword.ToUnsecureString()
				};

				storage.StoreObject(nameof(AdministratorPassword), sStrData);
			}

			// The dashboard password is written the same way, only when set.
			if (DcsAdminPassword != null)
			{
				var sStrData = new SecureStorableString
				{
					Value = DcsAdminPassword.ToUnsecureString()
				};

				storage.StoreObject(nameof(DcsAdminPassword), sStrData);
			}

			storage.StoreString(nameof(LicenseKey), LicenseKey);

			storage.StoreString(nameof(PluginInstallerPath), PluginInstallerPath);

            storage.StoreString(nameof(SysprepIsoPath), SysprepIsoPath);

            // The enum is written as an int so Restore can cast it back.
            storage.StoreValue(nameof(WindowsVersion), (int)WindowsVersion);

            storage.StoreString(nameof(SysprepImageName), SysprepImageName);

            storage.StoreValue(nameof(MirrorBandwidthWeight), MirrorBandwidthWeight);

			storage.StoreValue(nameof(TargetBandwidthWeight), TargetBandwidthWeight);

			// Network related arrays are written by name for the matching Restore cases.
			storage.StoreObjectArray(nameof(Networks), Networks);

            storage.StoreObjectArray(nameof(NetworkBridges), NetworkBridges);

            storage.StoreObjectArray(nameof(PhysicalAdapters), PhysicalAdapters);

			storage.StoreObjectArray(nameof(CustomPorts), CustomPorts);

            // Virtual ports are split by runtime type into the two keys Restore reads; ports of
            // any other VirtualPortConfiguration subtype are not written.
            if (VirtualPorts != null)
            {
                // Host ports go under "HostVirtualPorts".
                storage.StoreObjectArray("HostVirtualPorts", VirtualPorts.OfType<HostPortConfiguration>().ToArray());
                // VM ports go under "VirtualMachineVirtualPorts".
                storage.StoreObjectArray("VirtualMachineVirtualPorts", VirtualPorts.OfType<VirtualMachinePortConfiguration>().ToArray());
            }

            storage.StoreObjectArray(nameof(VirtualMachines), VirtualMachines);

			storage.StoreObjectArray(nameof(AvailableDisks), AvailableDisks);

            storage.StoreObjectArray(nameof(PoolSettings), PoolSettings);

            storage.StoreObjectArray(nameof(NetworkBindings), NetworkBindings);

            storage.StoreObjectArray(nameof(VMStorages), VMStorages);
            // Both storage lists are written with the same element type.
            storage.StoreObjectArray(nameof(ISOStorages), ISOStorages);

            storage.StoreValue(nameof(AutoCreatePool), AutoCreatePool);

			storage.StoreValue(nameof(PinVmInitiatorIqn), PinVmInitiatorIqn);

			storage.StoreValue(nameof(PinHostInitiatorIqn), PinHostInitiatorIqn);

			storage.StoreString(nameof(LogFolder), LogFolder);

			storage.StoreValue(nameof(SkipNslookupValidation), SkipNslookupValidation);

			storage.StoreValue(nameof(ExpertPoolConfigPopupShown), ExpertPoolConfigPopupShown);

			storage.StoreValue(nameof(LoadExpertPoolConfigEnabled), LoadExpertPoolConfigEnabled);
		}

		/// <summary>
		/// Performs the actual XML template save operation, when the page is able
		/// to synchronize the managed data with the XML data, e.g. before the save is executed.
		/// </summary>
		/// <param name="fileName">Thename of the file.</param>
		/// <param name="xmlConfigurationTemplate">The XML configuration template.</param>
		protected virtual void SaveToXmlTemplate(string fileName, TXmlConfiguration xmlConfigurationTemplate, bool isSaveExpertPoolConfigEnabled)
		{
			//	Set configuration data version
			xmlConfigurationTemplate.Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

			// The serializer is built for the concrete template type, so the file holds that
			// type's XML shape.
			var xs = new XmlSerializer(typeof (TXmlConfiguration));

			// File.Create overwrites an existing file; the using block closes it even when
			// serialization throws.
			using (var fs = File.Create(fileName))
			{
				xs.Serialize(fs, xmlConfigurationTemplate);
			}
		}
        #endregion

        #region Public Abstract Methods

        /// <summary>
        /// Minimum Xml schema version required for this abstract TXmlConfiguration type
        /// </summary>
        public abstract Version MinXmlSchemaVersion { get; }

		/// <summary>
		/// Performs the actual XML template save operation, when the page is able
		/// to synchronize the managed data with the XML data, e.g. before the save is executed.
		/// </summary>
		/// <param name="fileName">Thename of the file.</param>
		public abstract void SaveToXmlTemplate(string fileName, bool isSaveExpertPoolConfigEnabled);

		/// <summary>
		/// The id of the hypervisor that a template names, matched without regard to case; a name
		/// that matches none is kept as it is.
		/// </summary>
		private string HypervisorIdOf(string host)
		{
			// Hypervisors must be non-null. For example "PVE1" with a host whose Id is "pve1"
			// gives "pve1", while an unmatched "x" comes back as "x".
			return Hypervisors.FirstOrDefault(h => string.Equals(h.Id, host, StringComparison.OrdinalIgnoreCase))?.Id ?? host;
		}

		/// <summary>
		/// Reloads the xml configuration
		/// </summary>
		public virtual void LoadXmlConfiguration(bool isLoadExpertPoolConfigEnabled)
        {
            // The VM fields are copied first, so they stay changed even if the checks below throw.
            CpuCount = XmlConfiguration.VM.CPU;
            // RAM is taken as is into RamSizeMb, so the template value is treated as megabytes.
            RamSizeMb = XmlConfiguration.VM.RAM;
            // The template gives gigabytes; 100 GB becomes 100 * 1024^3 = 107,374,182,400 bytes.
            DiskMaxSizeBytes = XmlConfiguration.VM.DiskSizeGB * 1024ul * 1024ul * 1024ul;
            TimeZoneId = XmlConfiguration.VM.TimeZone;
            LanguagePackTag = XmlConfiguration.VM.LanguagePackTag;
            AutoCreatePool = XmlConfiguration.VM.AutoCreatePool;

            // Current hosts are needed because their credentials are copied into the rebuilt host
            // list below.
            if (Hypervisors == null || !Hypervisors.Any())
            {
                var errorMessage = string.Format(GuestOsResources.InvalidTargetHypervisors, "No hosts selected");
                // Thrown as a plain Exception, unlike the XmlSchemaException used for template
                // mismatches.
                throw new Exception(errorMessage);
            }

            // Unknown hosts and devices are collected so each kind is reported in one message
            // listing all of them.
            var hypervisorList = new List<ProxmoxHostConfiguration>();
            var unknownTargetHosts = new List<string>();
            var unknownTargetIsoStorageDevices = new List<string>();
            var unknownTargetVMStorageDevices = new List<string>();
            // Each template host is rebuilt from the inventory record whose Id matches its
            // HostName, ignoring case; Inventory must be set.
            foreach (var item in XmlConfiguration.Hypervisors)
            {
                var h = Inventory.GetItems<Hypervisor>()?.FirstOrDefault(
                    hypervisorRecord => string.Equals(hypervisorRecord.Id, item.HostName, StringComparison.OrdinalIgnoreCase));
                // Hosts missing from the inventory are only recorded here and cause an exception
                // after the loop.
                if (h == null)
                {
                    unknownTargetHosts.Add(item.HostName);
                    continue;
                }

                // Storage devices are looked up by name across the whole inventory, ignoring case,
                // not only on this host.
                var isoTargetDevice = Inventory.GetItems< ISODiskStorageDrive>().FirstOrDefault(x => x.Name.Equals(item.TargetISOStorageDeviceName, StringComparison.OrdinalIgnoreCase));
                var vmTargetDevice = Inventory.GetItems< VMDiskStorageDrive>().FirstOrDefault(x => x.Name.Equals(item.TargetVMStorageDeviceName, StringComparison.OrdinalIgnoreCase));

                // A host with either device missing is skipped; both missing names are recorded.
                if (isoTargetDevice == null || vmTargetDevice == null)
                {
                    if (isoTargetDevice == null)
                    {
                        unknownTargetIsoStorageDevices.Add(item.TargetISOStorageDeviceName);
                    }

                    if (vmTargetDevice == null)
                    {
                        unknownTargetVMStorageDevices.Add(item.TargetVMStorageDeviceName);
                    }
                    continue;
                }

                // Credentials come from the current host with the same Id, or from the first
                // current host when none matches.
                var hostConfiguration = Hypervisors?.FirstOrDefault(
                    hypervisor => string.Equals(hypervisor.Id, item.HostName, StringComparison.OrdinalIgnoreCase)) 
                    ?? Hypervisors?.First();
                // The new entry takes Id and Name from the inventory and the template's VmName as
                // its computer name.
                var add = new ProxmoxHostConfiguration();
                add.Id = h.Id;
                add.Name = h.Name;
                add.ComputerName = item.VmName;
                add.TargetISOStorageDevice = isoTargetDevice;
                add.TargetVMStorageDevice = vmTargetDevice;
                // The connection targets the host by its inventory name with the borrowed
                // credential.
                add.Connection = new StorableConnectionData
                {
                    Host = h.Name,
                    Credential = hostConfiguration.Connection.Credential
                };
                // Collected hosts replace Hypervisors only after all checks pass.
                hypervisorList.Add(add);
            }

            // Exceptions are raised in a fixed order: unknown hosts, then unknown ISO devices,
            // then unknown VM devices.
            if (unknownTargetHosts.Any())
            {
                var errorMessage = string.Format(GuestOsResources.XmlConfigUnknownTargetHosts, string.Join(",", unknownTargetHosts));
                throw new XmlSchemaException(errorMessage);
            }

            if (unknownTargetIsoStorageDevices.Any())
            {
                // Lists every ISO device name that was not found.
                var errorMessage = string.Format(ProxmoxGuestOSResources.XmlConfigUnknownTargetIsoStorage, string.Join(",", unknownTargetIsoStorageDevices));
                throw new XmlSchemaException(errorMessage);
            }

            if (unknownTargetVMStorageDevices.Any())
            {
                // Lists every VM device name that was not found.
                var errorMessage = string.Format(ProxmoxGuestOSResources.XmlConfigUnknownTargetVmStorage, string.Join(",", unknownTargetVMStorageDevices));
                throw new XmlSchemaException(errorMessage);
            }

            // Hosts not named in the template are dropped; the rest are ordered by name, ignoring
            // case.
            Hypervisors = hypervisorList.OrderBy(h => h.Name, StringComparer.OrdinalIgnoreCase).ToArray();
			// Bridges that already exist in the inventory, copied with their Id also kept as
			// InventoryId.
			List<NetworkBridgeConfiguration> netBridgeList = Inventory.GetItems<NetworkBridge>().Select(s => new NetworkBridgeConfiguration
			{
				HypervisorId = s.HypervisorId,
				Id = s.Id,
				InventoryId = s.Id,
				Name = s.Name,
				IsReadOnly = s.IsReadOnly,
                IsActive=s.IsActive,
                VlanAware=s.VlanAware,
                IsManagement=s.IsManagement

			}).ToList();
			
			// Template adapters not found on their host, as (host, adapter name) pairs.
			var unknownNetBridges = new List<Tuple<string, string>>();
            // Template bridges marked UseExisting but not found in the inventory.
            var unknownNetBridgesForHypervisors = new List<XmlTemplate.NetworkBridgeConfiguration>();
            // Template bridges to be created whose host and name clash with an existing bridge.
            var netBridgesBoundToUnknownAdapters = new List<XmlTemplate.NetworkBridgeConfiguration>();
            // Existing bridges paired with a template adapter that is not already attached to
            // them.
            var netBridgesTargetingSameAdapter = new List<Tuple< XmlTemplate.NetworkBridgeConfiguration, string>>();

            // Host name, ignoring case, to adapter names already used by template bridges marked
            // UseExisting.
            var netBridgesBoundToNicOnHypervisor = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            // First pass collects the adapters held by existing bridges so new bridges cannot take
            // them.
            foreach (var networkBridge in XmlConfiguration.Network.NetworkBridges)
            {
                if (networkBridge.UseExisting)
                {
                    foreach (var physicalAdapter in networkBridge.PhysicalAdapters)
                    {
                        // Creates the host's list on first use.
                        if (!netBridgesBoundToNicOnHypervisor.ContainsKey(networkBridge.Host))
                        {
                            netBridgesBoundToNicOnHypervisor[networkBridge.Host] = new List<string>();
                        }

                        netBridgesBoundToNicOnHypervisor[networkBridge.Host].Add(physicalAdapter.Name);
                    }
                }
            }
			// Second pass checks every template bridge against the inventory and adapters.
			foreach (var xmlBridge in XmlConfiguration.Network.NetworkBridges)
			{
                foreach (var xmlPhysicalAdapter in xmlBridge.PhysicalAdapters)
				{
					// An adapter must exist on the bridge's host, matched by SystemName ignoring
					// case; PhysicalAdapters must be set.
					if (!(from pa in PhysicalAdapters
						  where string.Equals(pa.HypervisorId, xmlBridge.Host, StringComparison.OrdinalIgnoreCase)
								&& string.Equals(pa.SystemName, xmlPhysicalAdapter.Name, StringComparison.OrdinalIgnoreCase)
						  select pa).Any())
					{
						unknownNetBridges.Add(new Tuple<string, string>(xmlBridge.Host, xmlPhysicalAdapter.Name));
					}
				}
                // A bridge marked UseExisting must already be in the inventory on that host with
                // that name.
                if (xmlBridge.UseExisting)
                {
                    if (!netBridgeList.Any(s => string.Equals(s.HypervisorId, xmlBridge.Host, StringComparison.OrdinalIgnoreCase)
                                                && string.Equals(s.Name, xmlBridge.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        unknownNetBridgesForHypervisors.Add(xmlBridge);
                    }
                    else
                    {
                        // Every adapter the template lists must already be attached to this
                        // existing bridge.
                        var networkBridge = netBridgeList.First(s => string.Equals(s.HypervisorId, xmlBridge.Host, StringComparison.OrdinalIgnoreCase)
                                                                     && string.Equals(s.Name, xmlBridge.Name, StringComparison.OrdinalIgnoreCase));
                        foreach (var xmlPhysicalAdapter in xmlBridge.PhysicalAdapters)
						{
							if (!PhysicalAdapters.Any(pa => string.Equals(pa.HypervisorId, xmlBridge.Host, StringComparison.OrdinalIgnoreCase)
									&& string.Equals(pa.SystemName, xmlPhysicalAdapter.Name, StringComparison.OrdinalIgnoreCase)
									&& string.Equals(pa.NetworkBridgeId, networkBridge.Id, StringComparison.OrdinalIgnoreCase)))
                            {
                                // Recorded with the adapter name for the message.
                                netBridgesTargetingSameAdapter.Add(new Tuple<XmlTemplate.NetworkBridgeConfiguration, string>(xmlBridge, xmlPhysicalAdapter.Name));
                            }
						}
                    }                
                }
                else
                {
                    // A bridge to be created is rejected when a current bridge with the same host
                    // and name also exists in the inventory.
                    if (NetworkBridges.FirstOrDefault(s => netBridgeList.Any(b => string.Equals(s.HypervisorId, xmlBridge.Host, StringComparison.OrdinalIgnoreCase)
                                                && string.Equals(s.Name, xmlBridge.Name, StringComparison.OrdinalIgnoreCase)
                                                && string.Equals(s.HypervisorId, b.HypervisorId, StringComparison.OrdinalIgnoreCase)
                                                && string.Equals(s.Name, b.Name, StringComparison.OrdinalIgnoreCase))) != null)
                    {

                        netBridgesBoundToUnknownAdapters.Add(xmlBridge);
                    }

					foreach (var xmlPhysicalAdapter in xmlBridge.PhysicalAdapters)
					{
						// An adapter used by an existing bridge on the same host cannot be bound
						// to a new bridge; this throws at once, before the collected checks below.
						if (netBridgesBoundToNicOnHypervisor.Where(kvp => kvp.Key == xmlBridge.Host && kvp.Value.Contains(xmlPhysicalAdapter.Name)).Any())
						{
							throw new XmlSchemaException(string.Format(ProxmoxGuestOSResources.XmlConfigDuplicateNetworkBridgesBindings, xmlBridge.Name, xmlPhysicalAdapter.Name, xmlBridge.Host));
						}
					}
				}
            }

            // Collected problems are raised in this order: name clashes, unknown existing bridges,
            // unknown adapters, then adapters not attached to their existing bridge.
            if (netBridgesBoundToUnknownAdapters.Any())
            {
                // Names are listed as "name (host)", joined by commas.
                throw new XmlSchemaException(string.Format(ProxmoxGuestOSResources.XmlConfigExistingNetworkBridges,
                    string.Join(",", netBridgesBoundToUnknownAdapters.Select(s => s.Name + " (" + s.Host + ")"))));
            }
            if (unknownNetBridgesForHypervisors.Any())
            {
                // Names are listed as "name (host)".
                throw new XmlSchemaException(string.Format(ProxmoxGuestOSResources.XmlConfigUnknownNetworkBridges,
                    string.Join(",", unknownNetBridgesForHypervisors.Select(s => s.Name + " (" + s.Host + ")"))));

            }
            if (unknownNetBridges.Any())
            {
                // Adapters are listed as "adapter (host)".
                throw new XmlSchemaException(string.Format(GuestOsResources.XmlConfigUnknownPhysicalAdapters,
                    string.Join(",", unknownNetBridges.Select(a => a.Item2 + " (" + a.Item1 + ")"))));

            }

            if (netBridgesTargetingSameAdapter.Any())
            {
                // Pairs are listed as "bridge - adapter (host)".
                throw new XmlSchemaException(string.Format(ProxmoxGuestOSResources.XmlConfigUnknownNetworkBridgesBindings,
                    string.Join(",", netBridgesTargetingSameAdapter.Select(s => s.Item1.Name + " - " + s.Item2+" ("+ s.Item1.Host+")" ))));
            }

            // New bridges get a fresh GUID as Id, their host's current Id and an Add operation.
            var nets = new List<NetworkBridgeConfiguration>();
            foreach (var newBridge in XmlConfiguration.Network.NetworkBridges.Where(y => !y.UseExisting))
            {
                var net = new NetworkBridgeConfiguration()
                {
                    HypervisorId = HypervisorIdOf(newBridge.Host),
                    Id = $"{Guid.NewGuid()}",
                    Name = newBridge.Name,
                    IsReadOnly=false,
                    VlanAware=newBridge.VlanAware,
                    IsManagement=newBridge.IsManagement,
                    Operation=ConfigurationOperation.Add  
                };

                // Binds each adapter of a new bridge by pointing it at the new Id; this changes
                // the entries inside PhysicalAdapters.
                foreach (var xmlPhysicalAdapter in newBridge.PhysicalAdapters)
				{
					var adapter= (from y in PhysicalAdapters
					 where string.Equals(y.HypervisorId, newBridge.Host, StringComparison.OrdinalIgnoreCase)
						   && string.Equals(y.SystemName, xmlPhysicalAdapter.Name, StringComparison.OrdinalIgnoreCase)
					 select y).First();

					// The adapters were checked above to exist, so First finds one here.
					adapter.NetworkBridgeId=net.Id;
					adapter.IsBound=true;
				}

                nets.Add(net);
			}

			// Inventory bridges are added after the new ones.
			nets.AddRange(netBridgeList);
			
			// Bridges are ordered by their position in the template's bridge list, with names not
			// in the template at -1, then by name. For example template [vmbr1, vmbr0] plus
			// inventory bridge vmbr9 gives vmbr9, vmbr1, vmbr0.
			NetworkBridges = nets.OrderBy(s => Array.IndexOf(XmlConfiguration.Network.NetworkBridges.Select(sw => sw.Name).ToArray(), s.Name)).ThenBy(s => s.Name).ToArray();
            // One binding per network per host entry in the template; the bridge Id is found by
            // bridge name and host ignoring case and stays null when none matches, which Validate
            // later reports.
            NetworkBindings=(from p in (from n in XmlConfiguration.Network.Networks
                                        from b in n.HostBindings
                                        select new
									
                                            {Network=n,Binding=b
                                        }).ToList()
                             select new NetworkBinding()
                             {
                                 // The host is stored with the Id casing used by Hypervisors.
                                 HypervisorId = HypervisorIdOf(p.Binding.Host),
                                 NetworkName = p.Network.Name,
                                 NetworkBridgeId = NetworkBridges.FirstOrDefault(s => string.Equals(s.Name, p.Binding.NetworkBridge, StringComparison.OrdinalIgnoreCase) 
                                                                                    &&  string.Equals(s.HypervisorId, p.Binding.Host, StringComparison.OrdinalIgnoreCase) )?.Id
                             }).ToArray();

            // Custom ports are built only for host bindings with a non-blank IP; IPAddress.Parse
            // throws on text that is not an address.
            CustomPorts = (from n in XmlConfiguration.Network.Networks
                           from b in n.HostBindings
                           where !string.IsNullOrWhiteSpace(b.IP)
                           select new
                               {Network = n, Binding = b}
                          ).Select(nb => new CustomPortConfiguration
						  {

							  HypervisorId = HypervisorIdOf(nb.Binding.Host),
							  NetworkName = nb.Network.Name,
							  UseExpertMode = nb.Binding.ExpertMode.Value,
							  IpAddress = (nb.Binding.IP == null ? (IPAddress)null : IPAddress.Parse(nb.Binding.IP)),
							  InitiatorIP = (nb.Binding.InitiatorIP == null ? (IPAddress)null : IPAddress.Parse(nb.Binding.InitiatorIP)),
							  VlanId = (nb.Binding.VlanId == null ? 0 : int.Parse(nb.Binding.VlanId))
						  }).ToArray();

            // Pools are loaded only when automatic pools are on, the template has pool entries and
            // the caller asked for them; otherwise PoolSettings is kept.
            if (AutoCreatePool && XmlConfiguration.PoolConfig != null & isLoadExpertPoolConfigEnabled)
            {
                // Every pool host must be among the hosts just loaded; unknownTargetHosts is empty
                // here since any earlier unknown host has already thrown.
                foreach (var xmlPool in XmlConfiguration.PoolConfig)
                {
                    var h = Hypervisors?.FirstOrDefault(
                        hypervisor => string.Equals(hypervisor.Id, xmlPool.HostName, StringComparison.OrdinalIgnoreCase));

                    if (h == null)
                    {
                        unknownTargetHosts.Add(xmlPool.HostName);
                        continue;
                    }
                }

                if (unknownTargetHosts.Any())
                {
                    var errorMessage = string.Format(GuestOsResources.XmlConfigUnknownTargetHosts, string.Join(",", unknownTargetHosts));
                    // All unknown pool hosts are listed in one exception.
                    throw new XmlSchemaException(errorMessage);
                }

                var pools = new List<PoolConfiguration>();
                foreach (var xmlPool in XmlConfiguration.PoolConfig)
                {
                    //	Stroage Devices configuration
                    var hostStorageDevices = AvailableDisks.Where(d => d.HypervisorId == xmlPool.HostName);

                    var storageDevices = new List<PoolStorageDeviceItem>();
                    foreach (var disk in xmlPool.StorageDeviceList)
                    {
                        // A disk must be found by its exact name on that host.
                        var storageDevice = (hostStorageDevices != null)
                            ? hostStorageDevices.FirstOrDefault(d => d.Name == disk.Name)
                            : null;

                        if (storageDevice == null)
                        {
                            // The first unknown disk stops loading; the message names the host,
                            // not the disk.
                            throw new XmlSchemaException(string.Format(ProxmoxGuestOSResources.XmlConfigUnknownStorageDevice, string.Join(",", new string[] { xmlPool.HostName })));
                        }
						// Bytes to gigabytes: 1,000,000,000,000 bytes gives 931.3225..., shown as
						// "931.32 GB" using the current culture's number format.
						var sizeInGb = storageDevice.Size / (1024.0 * 1024.0 * 1024.0);
                        storageDevices.Add(new PoolStorageDeviceItem()
						{
							Name = disk.Name,
							Id = storageDevice.Id_Link,
							Capacity = Math.Round(sizeInGb, 2, MidpointRounding.AwayFromZero).ToString() + " GB",
							ActualCapacity = sizeInGb,
							MaxTier = disk.MaxTier,
							Tier = disk.Tier,
							IsSelected = disk.IsSelected,
							//because the caching is set to false by default generating a random unique serial id for each lun 
							SerialId=ProxmoxScsiSerialId.GenerateRandomId(20)
						});
					}

                    // Each pool keeps its host name, SAU size, tier limit and the disks built
                    // above.
                    pools.Add(new PoolConfiguration()
                    {
                        HostName = xmlPool.HostName,
                        SauSize = xmlPool.SAU,
                        MaxTier = xmlPool.MaxTier,
                        StorageDevices = storageDevices
					});
				}
                // Replaces the pools only when this branch runs.
                PoolSettings = pools.ToArray();

            }
        }


        #endregion

        #region Public Static Methods
		/// <summary>
		/// Return for which network bridges illegal characters are
		/// in use for the name e.g. "oot ." 
		/// </summary>
		private static bool IsValidProxmoxBridgeName(string name)
		{
			//	Regex pattern to match
			// Start of line        ^ 
			// contains one letter  [A-Za-z] 
			// then at most 9 chars [A-Za-z0-9_]{0,9} 
			// end of line          $
			Regex regex = new Regex(@"^[A-Za-z][A-Za-z0-9_]{0,9}$");
			// Allows 1 to 10 characters in total; for example "vmbr0" matches while "0vmbr" and
			// "vmbr_name_too_long" do not. A new Regex is built on each call, and a null name
			// throws.
			return regex.IsMatch(name);
		}

		#endregion

		/// <summary>
		/// Portrole mapping MND to Dslib
		/// </summary>
		public readonly Dictionary<NetworkType, EvveVex.Executive.Scsi.PortRole> PortRoleMap = new Dictionary<NetworkType, EvveVex.Executive.Scsi.PortRole>
		{
			{ NetworkType.None, EvveVex.Executive.Scsi.PortRole.None },
			{ NetworkType.Management, EvveVex.Executive.Scsi.PortRole.None },
			{ NetworkType.Mirror, EvveVex.Executive.Scsi.PortRole.SynchronousMirror },
			{ NetworkType.Target, EvveVex.Executive.Scsi.PortRole.Target }
		};

		/// <summary>
		/// DVP port description for each network type
		/// </summary>
		public readonly Dictionary<NetworkType, string> PortDescriptionMap = new Dictionary<NetworkType, string>()
        {
                { NetworkType.None, "" },
	            { NetworkType.Management, Resources.ManagementPortDescription},
			    { NetworkType.Mirror, Resources.MirrorPortDescription},
			    { NetworkType.Target, Resources.TargetPortDescription}
		};
    }
}
