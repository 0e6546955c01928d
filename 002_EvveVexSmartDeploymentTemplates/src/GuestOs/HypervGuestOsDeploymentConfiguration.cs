using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Schema;

namespace EvveVex.SmartDeployment.Templates.GuestOs {
    /// <summary>
    /// Configuration for Hyper-V storage server deployment
    /// </summary>
	public class HypervGuestOsDeploymentConfiguration : HypervGuestOsConfiguration<HypervGuestOsDeploymentConfiguration>, IHypervGuestOsDeploymentConfiguration {
        #region Constructor
        /// <summary>
        /// Represents a new instance of the <see cref="HypervGuestOsDeploymentConfiguration"/> class.
        /// </summary>
        public HypervGuestOsDeploymentConfiguration()
        {
            // This schema is used to check deployment XML templates for this configuration.
            XmlConfigurationSchemas = new[] { GuestOsResources.HypervDeploymentXmlConfigurationSchema };
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets a value that indicates whether or not to create the virtual disk.
        /// </summary>
        public bool CreateVirtualDisk { get; set; }

        /// <summary>
        /// Gets or sets a value that indicates whether or not to format the created disk.
        /// </summary>
        public bool FormatVirtualDisk { get; set; }

        /// <summary>
        /// Gets or sets the name of the virtual disk that will be created.
        /// </summary>
        public string VirtualDiskName { get; set; }

        /// <summary>
        /// Gets or sets the size of the virtual disk that will be created.
        /// </summary>
        public string VirtualDiskSize { get; set; }

        /// <summary>
        /// Gets or sets the identifier of the virtual disk that was created.
        /// </summary>
        public string VirtualDiskId { get; set; }

        /// <summary>
        /// Gets the target SCSI device ID string (e.g. scsi/0(0x290001000000000000000000)/0 ) to use.
        /// </summary>
        public string VirtualDiskScsiDeviceIdString { get; set; }

        /// <summary>
        /// Gets or sets the task which creates the virtual disk referenced by <see cref="VirtualDiskId"/>.
        /// </summary>
        /// <value>
        /// The virtual disk task identifier.
        /// </value>
        public string VirtualDiskTaskId {
            get;
            set;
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
            // Properties from the Hyper-V base are restored first; only the virtual disk names are
            // handled here.
            if (base.Restore(name, value))
                return true;

            switch (name)
            {
                case nameof(CreateVirtualDisk):
                    CreateVirtualDisk = RestoreValue<bool>(value);
                    break;
                case nameof(FormatVirtualDisk):
                    FormatVirtualDisk = RestoreValue<bool>(value);
                    break;
                case nameof(VirtualDiskName):
                    VirtualDiskName = RestoreString(value);
                    break;
                case nameof(VirtualDiskSize):
                    VirtualDiskSize = RestoreString(value);
                    break;
                case nameof(VirtualDiskId):
                    VirtualDiskId = RestoreString(value);
                    break;
                case nameof(VirtualDiskScsiDeviceIdString):
                    VirtualDiskScsiDeviceIdString = RestoreString(value);
                    break;
                case nameof(VirtualDiskTaskId):
                    VirtualDiskTaskId = RestoreString(value);
                    break;
                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Stores the value of an item and returns the name/value pair string to be used when restoring the value.
        /// </summary>
        /// <param name="storage">The storage.</param>
        public override void Store(StringBuilder storage)
        {
            // These are written after the base values, and each virtual disk field is always
            // written, even when null.
            base.Store(storage);

            StoreValue(storage, nameof(CreateVirtualDisk), CreateVirtualDisk);
            StoreValue(storage, nameof(FormatVirtualDisk), FormatVirtualDisk);
            StoreString(storage, nameof(VirtualDiskName), VirtualDiskName);
            StoreString(storage, nameof(VirtualDiskSize), VirtualDiskSize);
            StoreString(storage, nameof(VirtualDiskId), VirtualDiskId);
            StoreString(storage, nameof(VirtualDiskScsiDeviceIdString), VirtualDiskScsiDeviceIdString);

            StoreString(storage, nameof(VirtualDiskTaskId), VirtualDiskTaskId);
        }

        #endregion

        #region Xml Configuration Support

        /// <summary>
        /// Saves the instance configuration as an XML configuration file using the channel-defined schema.
        /// </summary>
        /// <param name="fileName">The file name.</param>
        public override void SaveToXmlTemplate(string fileName)
        {
            // Each save starts from a new template object, so no values from an earlier save carry
            // over.
            SaveToXmlTemplate(fileName, new HypervXmlConfigurationTemplate());
        }

        /// <summary>
        /// Saves the instance configuration as an XML configuration file using the channel-defined schema.
        /// </summary>
        /// <param name="fileName">The file name.</param>
        /// <param name="xmlConfigurationTemplate">The XML configuration data.</param>
        protected override void SaveToXmlTemplate(string fileName, HypervXmlConfigurationTemplate xmlConfigurationTemplate)
        {
            // The scenario is set here, before the base save fills the shared hypervisor, VM and
            // switch data.
            xmlConfigurationTemplate.Scenario = HypervGuestOsConfigurationScenario.HvsanDeployment;

            xmlConfigurationTemplate.VirtualDisk = new VirtualDisk()
            {
                Create = CreateVirtualDisk,
                Format = FormatVirtualDisk,
                Name = VirtualDiskName,
                SizeGB = VirtualDiskSize
            };

            // This replaces Network as a whole. The base save then sets Network.VirtualSwitches on
            // this object, so this assignment has to come before it.
            xmlConfigurationTemplate.Network = new XmlTemplate.NetworkConfiguration()
            {
                Networks = NetworkBindings
                    .Where(n => Hypervisors.Any(v => string.Equals(v.Id, n.HypervisorId, StringComparison.OrdinalIgnoreCase)))
                    .GroupBy(n => n.NetworkName)
                    .Select(b =>
                    {
                        // First throws if a binding names a network that is not in Networks. The
                        // name match ignores case, but the grouping does not, so names that differ
                        // only in case become separate groups.
                        NetworkConfiguration net = Networks.First(n => string.Equals(n.Name, b.Key, StringComparison.OrdinalIgnoreCase));

                        return new NetworkBindingConfiguration()
                        {
                            Name = b.Key,
                            HostBindings = b.Select(nb =>
                            {
                                // The Where filter above ensures every binding has a hypervisor
                                // whose Id matches, so First finds one here.
                                string host = Hypervisors.Where(v => string.Equals(v.Id, nb.HypervisorId, StringComparison.OrdinalIgnoreCase))
                                    .Select(v => v.Name)
                                    .First();
                                // The IP is taken from the first custom port that matches the
                                // network name and the host name. If there is none, or CustomPorts
                                // is null, IP is null.
                                return new NetworkHostBinding()
                                {
                                    Host = host,
                                    VirtualSwitch = VirtualSwitches.Where(sw => sw.Id == nb.VirtualSwitchId).Select(sw => sw.Name).First(),
                                    IP = CustomPorts?.Where(port => string.Equals(port.NetworkName, net.Name, StringComparison.OrdinalIgnoreCase) &&
                                            string.Equals(port.HypervisorId, host, StringComparison.OrdinalIgnoreCase))
                                        .FirstOrDefault()?.IpAddress.ToString()
                                };
                            }).ToArray(),
                            Type = net.NetworkType.ToString(),
                            CIDR = net.UseDhcp ? null : net.Cidr.ToString(),
                            DHCP = net.UseDhcp,
                            DNS = net.DnsServers?.Select(ip => new XmlTemplate.IPAddress() { IP = ip.ToString() }).ToArray(),
                            Gateway = net.DefaultGateway?.ToString(),
                            IPRange = net.Network?.ToString()
                        };
                    }).ToArray()
            };

            base.SaveToXmlTemplate(fileName, xmlConfigurationTemplate);
        }

        /// <summary>
        /// Loads the configuration from the specified XML configuration file.
        /// </summary>
        public override void LoadXmlConfiguration()
        {
            // Take item from the configure payload
            if (XmlConfiguration.VirtualDisk != null)
            {
                // When the template has no VirtualDisk element, the current virtual disk settings
                // stay as they are.
                CreateVirtualDisk = XmlConfiguration.VirtualDisk.Create;
                FormatVirtualDisk = XmlConfiguration.VirtualDisk.Format;
                VirtualDiskName = XmlConfiguration.VirtualDisk.Name;
                VirtualDiskSize = XmlConfiguration.VirtualDisk.SizeGB;
            }

            // Ensure physical configuration has been specified
            var unknownTypes = XmlConfiguration.Network.Networks
                .Where(n => (string.IsNullOrEmpty(n.Type) ? NetworkType.None : (NetworkType)Enum.Parse(typeof(NetworkType), n.Type)) != NetworkType.Management &&
                            (n.DHCP.GetValueOrDefault() || string.IsNullOrWhiteSpace(n.CIDR) || string.IsNullOrWhiteSpace(n.IPRange) || n.DNS != null || !string.IsNullOrEmpty(n.Gateway)))
                .ToArray();
            // Every network except Management must use a static CIDR and IP range, and must not
            // set DHCP, DNS or a gateway. All failing networks are named together in one
            // exception.
            if (unknownTypes.Any())
                throw new XmlSchemaException(string.Format(GuestOsResources.XmlConfigNetworkTypeConfigInvalid, string.Join(",", unknownTypes.Select(n => n.Name))));

            // Networks is replaced completely. Enum.Parse throws on an unknown type name. A
            // missing DHCP value counts as static, so CIDR must then parse as a byte.
            Networks = XmlConfiguration.Network.Networks.Select(nb => {
                bool useDhcp = nb.DHCP.GetValueOrDefault();
                NetworkConfiguration c = new NetworkConfiguration() {
                    Name = nb.Name,
                    NetworkType = string.IsNullOrEmpty(nb.Type) ? 
                        NetworkType.None : 
                        (NetworkType)Enum.Parse(typeof(NetworkType), nb.Type),
                    UseDhcp = useDhcp,
                    Cidr = useDhcp ? (byte)0 : byte.Parse(nb.CIDR),
                    DnsServers = nb.DNS?.Select(a => System.Net.IPAddress.Parse(a.IP)).ToArray()
                };
                // Network and DefaultGateway are set only when present; empty values leave them
                // null instead of failing in IPAddress.Parse.
                if (!string.IsNullOrEmpty(nb.IPRange))
                    c.Network = System.Net.IPAddress.Parse(nb.IPRange);
                if (!string.IsNullOrEmpty(nb.Gateway))
                    c.DefaultGateway = System.Net.IPAddress.Parse(nb.Gateway);

                // Networks must be filled before the base load, which maps the hypervisor layout
                // onto these networks.
                return c;
            }).ToArray();

            // Now add all the networks using the info + hypervisor layout
            base.LoadXmlConfiguration();
        }
        #endregion
    }
}
