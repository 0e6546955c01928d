using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Xml.Schema;

namespace EvveVex.SmartDeployment.Templates.GuestOs {
    /// <summary>
    /// Defines the configuration options for a Hyper-V storage server deployment.
    /// </summary>
    /// <typeparam name="T">The underlying configuration type.</typeparam>
    public abstract class HypervGuestOsConfiguration<T> : GuestOsConfiguration<T, HypervXmlConfigurationTemplate>, IHypervGuestOsConfiguration where T : ConfigurationBase, new() {
        /// <summary>
        /// Gets the minimum schema version.
        /// </summary>
        public override Version MinXmlSchemaVersion => _minSchemaVersion;

        #region Constructors

        /// <summary>
        /// Represents a new instance of the <see cref="HypervGuestOsConfiguration{T}"/> class.
        /// </summary>
        protected HypervGuestOsConfiguration()
        {
        }

        #endregion
        #region Data Members

        /// <summary>
        /// Defines the tag used when storing the cluster connection.
        /// </summary>
        public const string ClusterConnectionTag = "ClusterConnection";

        /// <summary>
        /// Defines the tag used when storing the cluster host name.
        /// </summary>
        public const string ClusterConnectionHostTag = "ClusterConnectionHost";

        /// <summary>
        /// Defines the tag used when storing the cluster user name.
        /// </summary>
        public const string ClusterConnectionUserNameTag = "ClusterConnectionUserName";

        /// <summary>
        /// Defines the tag used when storing the initial hypervisors
        /// </summary>
        public const string InitialHypervisorsTag = "InitialHypervisors";

        /// <summary>
        /// Gets the maximum amount of networks that can be bound to a hypervisor.
        /// </summary>
        public const int MaxNetworksCount = 8;

        /// <summary>
        /// Lowest XML template schema version this configuration reports through
        /// MinXmlSchemaVersion.
        /// </summary>
        private readonly Version _minSchemaVersion = new Version(1, 0, 4);

        #endregion
        #region Public	Members

        /// <summary>
        /// Gets or sets the type of the data source.
        /// </summary>
        /// <value>
        /// The type of the data source.
        /// </value>
        public HypervGuestOsConfigurationDataSourceType DataSourceType { get; set; }

        /// <summary>
        /// Gets or sets the cluster connection.
        /// </summary>
        /// <value>
        /// The cluster connection.
        /// </value>
        public StorableConnectionData ClusterConnection { get; set; }

        /// <summary>
        /// Gets or sets the SMP installer path
        /// </summary>
        public string SmpInstallerPath { get; set; }

        /// <summary>
        /// Gets or sets the expected SMP installer version
        /// </summary>
        public Version SmpInstallerVersion { get; set; }

        /// <summary>
        /// Gets or sets the WIK installer path
        /// </summary>
        public string WikInstallerPath { get; set; }

        /// <summary>
        /// Gets or sets the expected WIK installer version
        /// </summary>
        public Version WikInstallerVersion { get; set; }
        /// <summary>
        /// Gets or sets a value that indicates whether or not MPIO should be enabled
        /// </summary>
        public bool EnableMpio { get; set; }

        #endregion

        #region Validation

        /// <summary>
        /// Validates the configuration.
        /// </summary>
        /// <returns>Validation result.</returns>
        public override IEnumerable<ValidationResult> Validate()
        {
            // Check network configuration
            foreach (var item in base.Validate())
                yield return item;

            // A null Networks array is not reported here; only more than MaxNetworksCount (8)
            // entries fails, so 8 networks pass and 9 do not.
            if (Networks != null && Networks.Length > MaxNetworksCount)
            {
                var message = string.Format(GuestOsResources.NetConfigHypervNetworksCountOutOfRange, MaxNetworksCount);
                yield return new ValidationResult("NetworkSettingsTag", message);
            }

            // File.Exists returns false for a null or empty path, so an unset SMP installer path
            // is always reported.
            if (!System.IO.File.Exists(SmpInstallerPath))
                yield return new ValidationResult(
                    nameof(SmpInstallerPath),
                    GuestOsResources.VmConfigSmpInstallerPath);

            // The WIK installer is only required when MPIO is enabled; with MPIO off, a missing or
            // null WIK path is accepted.
            if (EnableMpio && !System.IO.File.Exists(WikInstallerPath))
                yield return new ValidationResult(
                    nameof(WikInstallerPath),
                    GuestOsResources.VmConfigWikInstallerPath);

            // Each data source needs its own target: BunchOfHosts needs at least one hypervisor, Cluster
            // needs valid connection data. Any other enum value is rejected.
            switch (DataSourceType)
            {
                case HypervGuestOsConfigurationDataSourceType.BunchOfHosts:
                    if (Hypervisors == null || Hypervisors.Length==0)
                        yield return new ValidationResult(
                            InitialHypervisorsTag,
                            GuestOsResources.InvalidTargetHypervisors);
                    break;
                case HypervGuestOsConfigurationDataSourceType.Cluster:
                    // Connection errors are reported under ClusterConnectionTag so they map to the
                    // same key used when storing the connection.
                    foreach(var item in StorableConnectionData.Validate(ClusterConnection, ClusterConnectionTag, false))
                        yield return item;
                    break;
                default:
                    yield return new ValidationResult(
                        nameof(DataSourceType),
                        GuestOsResources.InvalidDataSourceType);
                    break;
            }
        }

        #endregion

        #region StorableObject

        /// <summary>
        /// Restores the value of an item with the given name.
        /// </summary>
        /// <param name="name">Name of the item.</param>
        /// <param name="value">Value to restore.</param>
        /// <returns>Boolean which indicates if the item was successfully restored</returns>
        public override bool Restore(string name, string value)
        {
            // Base members are tried first, so a name the base class handles never reaches the
            // cases below.
            if (base.Restore(name, value))
                return true;

            switch(name)
            {
                case nameof(Hypervisors):
                    // The hypervisors are restored as HypervHostConfiguration, which matches the
                    // cast in SaveToXmlTemplate.
                    var sConfigArray = RestoreObjectArray<HypervHostConfiguration>(value);
                    Hypervisors = sConfigArray;
                    break;
                case nameof(Tasks):
                    var tasks = RestoreObjectArray<HypervDeploymentTask>(value);
                    Tasks = tasks;
                    break;
                case nameof(DataSourceType):
                    DataSourceType = RestoreEnum<HypervGuestOsConfigurationDataSourceType>(value);
                    break;
                // The connection is keyed by ClusterConnectionTag rather than nameof, so Store
                // must write it under the same tag.
                case ClusterConnectionTag:
                    ClusterConnection = RestoreObject<StorableConnectionData>(value);
                    break;
                case nameof(SmpInstallerPath):
                    SmpInstallerPath = RestoreString(value);
                    break;
                case nameof(SmpInstallerVersion):
                    // Version.Parse throws on a null or malformed string. Store writes a version
                    // entry only when it is non-null, so a missing entry leaves the property
                    // unchanged.
                    SmpInstallerVersion = Version.Parse(RestoreString(value));
                    break;
                case nameof(WikInstallerPath):
                    WikInstallerPath= RestoreString(value);
                    break;
                case nameof(WikInstallerVersion):
                    WikInstallerVersion = Version.Parse(RestoreString(value));
                    break;
                case nameof(EnableMpio):
                    EnableMpio = RestoreValue<bool>(value);
                    break;
                default:
                    // Unknown names return false so a derived class or caller can handle them.
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Stores the value of an item and returns the name/value pair string to be used when restoring the value.
        /// </summary>
        /// <param name="storage">The storage buffer to place item info.</param>
        public override void Store(StringBuilder storage)
        {
            // The base values are written first; Restore tries the base first as well, so both
            // follow the same order.
            base.Store(storage);

            // Null arrays and a null connection are skipped, so after a restore these properties
            // keep their defaults.
            if (Hypervisors != null)
                StoreObjectArray(storage, nameof(Hypervisors), Hypervisors);

            if (Tasks != null)
                StoreObjectArray(storage, nameof(Tasks), Tasks);

            StoreValue(storage, nameof(DataSourceType), DataSourceType);

            if (ClusterConnection != null)
                StoreObject(storage, ClusterConnectionTag, ClusterConnection);

            StoreString(storage, nameof(SmpInstallerPath), SmpInstallerPath);

            if (SmpInstallerVersion != null)
                StoreString(storage, nameof(SmpInstallerVersion), SmpInstallerVersion.ToString());

            StoreString(storage, nameof(WikInstallerPath), WikInstallerPath);

            if (WikInstallerVersion != null)
                StoreString(storage, nameof(WikInstallerVersion), WikInstallerVersion.ToString());

            StoreValue(storage, nameof(EnableMpio), EnableMpio);
        }

        #endregion

        #region Xml Configuration Support

        /// <summary>
        /// Saves the instance configuration as an XML configuration file using the channel-defined schema.
        /// </summary>
        /// <param name="fileName">The file name.</param>
        /// <param name="xmlConfigurationTemplate">The XML configuration data.</param>
        protected override void SaveToXmlTemplate(string fileName, HypervXmlConfigurationTemplate xmlConfigurationTemplate)
        {
            // ClusterAddress is null when there is no cluster connection, as with a Manual data
            // source.
            xmlConfigurationTemplate.DataSourceType = DataSourceType;
            xmlConfigurationTemplate.ClusterAddress = ClusterConnection?.Host;
            xmlConfigurationTemplate.EnableMpio = EnableMpio;

            // DiskMaxSizeBytes is converted to whole GiB and rounded down, for example
            // 107374182400 bytes becomes 100 and 1.5 GiB becomes 1.
            xmlConfigurationTemplate.VM = new VmConfiguration()
            {
                CPU = CpuCount,
                RAM = RamSizeMb,
                DiskSizeGB = (ulong)(DiskMaxSizeBytes / (1024 * 1024 * 1024)),
                TimeZone = TimeZoneId,
                LanguagePackTag = LanguagePackTag,
                AutoCreatePool = AutoCreatePool
            };

            // Connection is left null when the host name matches the connection host
            // (case-insensitive), so only a different address is written. Hypervisors and each
            // Connection must be non-null here.
            xmlConfigurationTemplate.Hypervisors = Hypervisors.Cast<HypervHostConfiguration>()
                .Select(h => new HostConfiguration()
                {
                    HostName = h.Name,
                    VmName = h.ComputerName,
                    Connection = h.Name.Equals(h.Connection.Host, StringComparison.OrdinalIgnoreCase) ? null : h.Connection.Host
                }).ToArray();

            // Add each virtual switch that should be added to the configuration
            xmlConfigurationTemplate.Network.VirtualSwitches =
                VirtualSwitches.Select(s => new XmlTemplate.VirtualSwitchConfiguration()
                {
                    Name = s.Name,
                    Host = s.HypervisorId,
                    PhysicalAdapters = PhysicalAdapters
                        .Where(pa => string.Equals(pa.HypervisorId,s.HypervisorId,StringComparison.OrdinalIgnoreCase) && string.Equals(pa.VirtualSwitchId,s.Id,StringComparison.OrdinalIgnoreCase))
                        .Select(pa => new XmlTemplate.PhysicalAdapter() {
                          Name=pa.SystemName,
                        }).ToArray(),
                    UseExisting = s.Operation != ConfigurationOperation.Add
                }).ToArray();

                // The derived fields are filled before the base class writes the template, so the
                // base save sees the completed object.
                base.SaveToXmlTemplate(fileName, xmlConfigurationTemplate);
        }

        /// <summary>
        /// Loads the configuration from the specified XML configuration file.
        /// </summary>
        public override void LoadXmlConfiguration()
        {
            // EnableMpio is taken before the base load so the base sees the flag from the same
            // template.
            EnableMpio = XmlConfiguration.EnableMpio;

            base.LoadXmlConfiguration();
        }

        #endregion
    }
}
