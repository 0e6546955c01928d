/*
 * Configuration for a Proxmox guest OS deployment that adds virtual disk settings to the shared
 * Proxmox configuration and converts its state to and from an XML template. Store and Restore
 * handle the disk fields as name and value pairs after the base class has handled its own. Saving
 * builds the template's network section from the base class's hypervisors, bridges, adapters,
 * bindings, networks and custom ports, adds the expert pool layout when allowed, then calls the
 * base save. Loading first rejects malformed non-management networks, then rebuilds Networks from
 * the XML before calling the base load.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Templates.ProxmoxGuestOS.XmlTemplate;

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS
{
    public class ProxmoxGuestOsDeploymentConfiguration : ProxmoxGuestOsConfiguration<ProxmoxGuestOsDeploymentConfiguration>, IProxmoxGuestOsDeploymentConfiguration
    {
        public ProxmoxGuestOsDeploymentConfiguration()
        {
            // Replaces the schema list with the single deployment schema from the resources.
            XmlConfigurationSchemas = new[] { ProxmoxGuestOSResources.ProxmoxDeploymentXmlConfigurationSchema };
        }

        #region Virtual Disk

        public bool CreateVirtualDisk { get; set; }

        public bool FormatVirtualDisk { get; set; }

        public string VirtualDiskName { get; set; }

        public string VirtualDiskSize { get; set; }

        public string VirtualDiskId { get; set; }

        public string VirtualDiskScsiDeviceIdString { get; set; }

        public string VirtualDiskTaskId { get; set; }

        #endregion

        #region StorableItem Members

        /// <summary>
        /// Returns true when the name was consumed, either by the base or by one of the seven disk
        /// cases; any other name returns false and changes nothing. Example:
        /// Restore("FormatVirtualDisk", value) sets FormatVirtualDisk through
        /// RestoreValue&lt;bool&gt; and returns true.
        /// </summary>
        public override bool Restore(string name, string value)
        {
            // The base gets the first claim on each name, so a base field with the same name would
            // take precedence over a case below.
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
        /// Base fields are written first, then each disk field under its property name. These names
        /// are exactly what Restore's cases match, so renaming a property changes the stored key,
        /// and data stored under the old name stops restoring.
        /// </summary>
        public override void Store(StringBuilder storage)
        {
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
        
        #region Xml Support

        /// <summary>
        /// Starts from a fresh template object; the protected overload fills its sections and
        /// passes it to the base save.
        /// </summary>
        public override void SaveToXmlTemplate(string fileName, bool isSaveExpertPoolConfigEnabled)
        {
            SaveToXmlTemplate(fileName, new ProxmoxXmlConfigurationTemplate(), isSaveExpertPoolConfigEnabled);
        }

        protected override void SaveToXmlTemplate(string fileName, ProxmoxXmlConfigurationTemplate xmlConfigurationTemplate,
            bool isSaveExpertPoolConfigEnabled)
        {
            // The scenario is set to HciDeployment unconditionally, whatever the configuration
            // holds.
            xmlConfigurationTemplate.Scenario = ProxmoxGuestOsConfigurationScenario.HciDeployment;

            // Bridges whose host is not in Hypervisors are dropped, with ids matched without
            // regard to case. Each remaining bridge lists the adapters on its own host whose
            // NetworkBridgeId equals its Id, also ignoring case, and UseExisting is true for any
            // operation except Add. Network bindings for unknown hosts are likewise dropped, then
            // grouped by network name, giving one network entry per name.
            xmlConfigurationTemplate.Network = new XmlTemplate.NetworkConfiguration
            {
                NetworkBridges =
                    NetworkBridges
                        .Where(n =>
                            Hypervisors.Any(v => string.Equals(v.Id, n.HypervisorId, StringComparison.OrdinalIgnoreCase)))
                        .Select(s => new XmlTemplate.NetworkBridgeConfiguration
                        {
                            Name = s.Name,
                            Host = s.HypervisorId,
                            IsManagement = s.IsManagement,
                            Address = s.Address,
                            Netmask = s.Netmask,
                            Gateway = s.Gateway,
                            VlanAware = s.VlanAware,
                            PhysicalAdapters = PhysicalAdapters
                                .Where(pa => string.Equals(pa.HypervisorId, s.HypervisorId,
                                                 StringComparison.OrdinalIgnoreCase) &&
                                             string.Equals(pa.NetworkBridgeId, s.Id, StringComparison.OrdinalIgnoreCase))
                                .Select(pa => new PhysicalAdapter { Name = pa.SystemName })
                                .ToArray(),
                            UseExisting = s.Operation != ConfigurationOperation.Add
                        })
                        .ToArray(),
                Networks = NetworkBindings
                    .Where(n => Hypervisors.Any(v => string.Equals(v.Id, n.HypervisorId, StringComparison.OrdinalIgnoreCase)))
                    .GroupBy(n => n.NetworkName)
                    .Select(b =>
                    {
                        // First throws InvalidOperationException when no configured network has
                        // the group's name. The grouping compares names with case but this lookup
                        // ignores it, so bindings named "Data" and "data" form two groups that
                        // resolve to the same network.
                        var n = Networks.First(net => string.Equals(net.Name, b.Key, StringComparison.OrdinalIgnoreCase));

                        var networkBinding = new NetworkBindingConfiguration
                        {
                            Name = b.Key,
                            HostBindings = b.Select(nb =>
                            {
                                // The host is written as the hypervisor's Name, not its id; the
                                // filter above ensures a case-insensitive match exists, so First
                                // finds one.
                                var host = Hypervisors.Where(v => string.Equals(v.Id, nb.HypervisorId, StringComparison.OrdinalIgnoreCase))
                                    .Select(v => v.Name)
                                    .First();

                                // The custom port is matched by comparing its HypervisorId with
                                // the binding's hypervisor id. A missing port leaves IP, VLAN and
                                // initiator null and expert mode false.
                                var customPort = CustomPorts?.Where(port =>
                                        string.Equals(port.NetworkName, n.Name, StringComparison.OrdinalIgnoreCase) && string.Equals(port.HypervisorId, nb.HypervisorId, StringComparison.OrdinalIgnoreCase))
                                    .FirstOrDefault();

                                // The bridge is matched with ==, which is ordinal and
                                // case-sensitive unlike the other lookups, and First throws if no
                                // bridge has that id. IP, VLAN and initiator are written as text
                                // taken from the custom port.
                                var hostBinding = new NetworkHostBinding()
                                {
                                    Host = host,
                                    NetworkBridge = NetworkBridges.Where(sw => sw.Id == nb.NetworkBridgeId).Select(sw => sw.Name).First(),
                                    IP = customPort?.IpAddress.ToString(),
                                    ExpertMode = customPort?.UseExpertMode ?? false,
                                    VlanId = customPort?.VlanId.ToString(),
                                    InitiatorIP = customPort?.InitiatorIP?.ToString()
                                };

                                return hostBinding;
                            }).ToArray(),
                            Type = n.NetworkType.ToString(),
                            CIDR = n.Cidr.ToString(),
                            DNS = n.DnsServers?.Select(ip => new XmlTemplate.IPAddress() { IP = ip.ToString() }).ToArray(),
                            Gateway = n.DefaultGateway?.ToString(),
                            IPRange = n.Network?.ToString()
                        };

                        return networkBinding;
                    })
                    .ToArray()
            };

            // The pool layout is written only when both AutoCreatePool and the caller's flag are
            // true; each pool setting becomes one PoolInfo whose storage devices are copied field
            // by field.
            if (AutoCreatePool & isSaveExpertPoolConfigEnabled)
            {
                xmlConfigurationTemplate.PoolConfig = PoolSettings.Select(p => new PoolInfo
                {
                    HostName = p.HostName,
                    SAU = p.SauSize,
                    MaxTier = p.MaxTier,
                    StorageDeviceList = p.StorageDevices.Select(storageDeviceItem =>
                        new StorageDevice
                        {
                            Name = storageDeviceItem.Name,
                            Capacity = storageDeviceItem.Capacity,
                            ActualCapacity = storageDeviceItem.ActualCapacity,
                            Tier = storageDeviceItem.Tier,
                            MaxTier = storageDeviceItem.MaxTier,
                            IsSelected = storageDeviceItem.IsSelected
                        }).ToArray()
                }).ToArray();
            }
            else
            {
                Log.LogInfo("Skipping the save of the expert pool configuration based on user input.");
            }

            // The base save runs last, after the network and pool sections are on the template.
            base.SaveToXmlTemplate(fileName, xmlConfigurationTemplate, isSaveExpertPoolConfigEnabled);
        }

        /// <summary>
        /// Validation runs before any state changes, so a rejected file leaves Networks as it was.
        /// </summary>
        public override void LoadXmlConfiguration(bool isLoadExpertPoolConfigEnabled)
        {
            // A network that is not Management is rejected when CIDR or IPRange is blank, or when
            // DNS or a gateway is given; Management networks skip these checks. An empty type
            // counts as None, and Enum.Parse is case-sensitive and throws on an unknown type name.
            var invalidNetworkBindingsConfiguration = XmlConfiguration.Network.Networks
                .Where(n => (string.IsNullOrEmpty(n.Type) ? NetworkType.None : (NetworkType)Enum.Parse(typeof(NetworkType), n.Type)) != NetworkType.Management &&
                            (string.IsNullOrWhiteSpace(n.CIDR) ||
                             string.IsNullOrWhiteSpace(n.IPRange) ||
                             n.DNS != null ||
                             !string.IsNullOrEmpty(n.Gateway)))
                .ToArray();

            if (invalidNetworkBindingsConfiguration.Any())
            {
                // The message lists all rejected network names, joined by commas.
                throw new XmlSchemaException(string.Format(ProxmoxGuestOSResources.XmlConfigNetworkTypeConfigInvalid,
                    string.Join(",", invalidNetworkBindingsConfiguration.Select(n => n.Name))));
            }

            // Each XML network becomes one NetworkConfiguration, in the same order; byte.Parse
            // throws unless CIDR is a whole number from 0 to 255.
            Networks = XmlConfiguration.Network.Networks.Select(nb =>
            {
                var n = new NetworkConfiguration
                {
                    Name = nb.Name,
                    NetworkType = string.IsNullOrEmpty(nb.Type) ? NetworkType.None : (NetworkType)Enum.Parse(typeof(NetworkType), nb.Type),
                    Cidr = byte.Parse(nb.CIDR),
                    DnsServers = nb.DNS?.Select(a => System.Net.IPAddress.Parse(a.IP)).ToArray(),
                };

                // An empty IPRange or Gateway leaves the value null; otherwise IPAddress.Parse
                // throws on text that is not an address.
                if (!string.IsNullOrEmpty(nb.IPRange))
                {
                    n.Network = System.Net.IPAddress.Parse(nb.IPRange);
                }

                if (!string.IsNullOrEmpty(nb.Gateway))
                {
                    n.DefaultGateway = System.Net.IPAddress.Parse(nb.Gateway);
                }

                return n;
            })
            .ToArray();

            // The base load runs only after Networks has been replaced.
            base.LoadXmlConfiguration(isLoadExpertPoolConfigEnabled);
        }

        #endregion

        #region IGuestOsConfiguration<ProxmoxXmlConfigurationTemplate> Impelentations

        /// <summary>
        /// Explicit interface member that reads and writes the base XmlConfigurationPath, so both
        /// views share one value.
        /// </summary>
        string IGuestOsConfiguration<ProxmoxXmlConfigurationTemplate>.XmlConfigurationPath
        {
            get => base.XmlConfigurationPath;
            set => base.XmlConfigurationPath = value;
        }

        #endregion IGuestOsConfiguration<ProxmoxXmlConfigurationTemplate> Impelentations
    }
}
