using EvveVex.SmartDeployment.Common.Management;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate;
using EvveVex.Integrations.Common.Management;
using EvveVex.Integrations.Common.Management.root.standardcimv2;
using EvveVex.Integrations.Common.Management.root.virtualization.v2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    /// <summary>
    /// Builds a Hyper-V guest OS deployment configuration from the storage servers supplied by the
    /// base class: their shared iSCSI networks, the IP addresses of each server's virtual machine
    /// and Hyper-V host, and one hypervisor entry per server.
    /// </summary>
    public class HypervGuestOsDeploymentDiscovery : GuestOsDeploymentDiscovery<HypervGuestOsDeploymentConfiguration, HypervXmlConfigurationTemplate>
    {
        private const string MsPrefix = "Microsoft:";

        /// <summary>
        /// Used to connect to each Hyper-V host and copied into every hypervisor entry that
        /// Discover produces.
        /// </summary>
        private readonly NetworkCredential _hypervisorCredential;

        public HypervGuestOsDeploymentDiscovery(StorableConnectionData storageServerConnection, NetworkCredential hypervisorCredential)
            : base(storageServerConnection)
        {
            _hypervisorCredential = hypervisorCredential;
        }

        /// <summary>
        /// Networks are detected once across all servers, then each server is visited in turn: its
        /// hosting hypervisor is resolved, its port addresses are collected, and one host entry is
        /// added, so Hypervisors has one element per storage server in the same order.
        /// </summary>
        public override HypervGuestOsDeploymentConfiguration Discover()
        {
            HypervGuestOsDeploymentConfiguration config = new HypervGuestOsDeploymentConfiguration();

            List<HypervisorConfiguration> hypervisors = new List<HypervisorConfiguration>();
            List<VirtualPortConfiguration> virtualPorts = new List<VirtualPortConfiguration>();
            
            StorageServer[] storageServers = GetStorageServers();
            NetworkConfiguration[] networks = DetectNetworks(storageServers);
            foreach (StorageServer storageServer in storageServers)
            {
                string virtualMachineId;
                IVirtualizationManagementService api = GetHostService(storageServer, out virtualMachineId);
                string inventoryId = api.FullyQualifiedName;
                
                // Only statically addressed networks produce port entries; DHCP networks still
                // appear in config.Networks.
                foreach (NetworkConfiguration network in networks.Where(n => !n.UseDhcp))
                {
                    // Matches the network to this server's iSCSI port by alias; First throws if
                    // the server has no such port.
                    StoragePort port = storageServer.Ports.First(p => p.ScsiPort.Alias.Equals(network.Name) && p.ScsiPort is Executive.ServeriScsiPortData);
                    virtualPorts.Add(GetVirtualMachinePort(api, network, virtualMachineId, port));

                    // Target networks also record the host-side address, so each target network
                    // yields two virtual port entries per server, and other static networks yield
                    // one.
                    if (network.NetworkType == NetworkType.Target)
                    {
                        virtualPorts.Add(GetHostPort(api, network, virtualMachineId, port));
                    }
                }

                // The host's fully qualified name serves as identifier, inventory id, display name
                // and connection host.
                HypervHostConfiguration hostConfig = new HypervHostConfiguration()
                {
                    Id = inventoryId,
                    InventoryId = inventoryId,
                    Name = inventoryId,
                    Connection = new StorableConnectionData()
                    {
                        Host = inventoryId,
                        Credential = _hypervisorCredential
                    }
                };
                hypervisors.Add(hostConfig);
            }

            config.Hypervisors = hypervisors.ToArray();
            config.Networks = networks;
            config.VirtualPorts = virtualPorts.ToArray();

            return config;
        }

        /// <summary>
        /// Groups the iSCSI ports of all servers by alias, ignoring case, so each distinct alias
        /// becomes one network.
        /// </summary>
        private NetworkConfiguration[] DetectNetworks(StorageServer[] storageServers)
        {
            List<NetworkConfiguration> networks = new List<NetworkConfiguration>();
            foreach (var g in storageServers.SelectMany(s => s.Ports.Where(p => p.ScsiPort is Executive.ServeriScsiPortData)).ToLookup(p => p.ScsiPort.Alias, p => p, StringComparer.OrdinalIgnoreCase))
            {
                StoragePort[] ports = g.ToArray();
                // Counts ports, not servers: with three servers, an alias found on only two ports
                // causes the throw.
                if (ports.Length != storageServers.Length)
                {
                    throw new Exception("Some nodes are not connected to '" + g.Key + "' network");
                }

                NetworkConfiguration network = new NetworkConfiguration()
                {
                    Name = g.Key
                };
                // Fills in the remaining network settings, such as NetworkType and UseDhcp, from
                // the ports sharing this alias.
                InitializeNetwork(network, ports);
                networks.Add(network);
            }

            // Builds sort keys per type, each type sorted by name: management networks take
            // 0..m-1, target networks m, m+2, m+4 and mirror networks m+1, m+3, so targets and
            // mirrors alternate after management.
            var nMgmt = networks.Where(n => n.NetworkType == NetworkType.Management).OrderBy(n => n.Name).Select((n, i) => new { n, i }).ToArray();
            var nMirr = networks.Where(n => n.NetworkType == NetworkType.Mirror).OrderBy(n => n.Name).Select((n, i) => new { n, i = nMgmt.Length + 1 + i * 2 }).ToArray();
            var nTgt = networks.Where(n => n.NetworkType == NetworkType.Target).OrderBy(n => n.Name).Select((n, i) => new { n, i = nMgmt.Length + i * 2 }).ToArray();
            // Example with one management, targets A and B and one mirror: keys are 0, 1, 3 and 2,
            // giving management, A, mirror, B. Networks of any other type are not returned.
            return nMgmt.Union(nTgt).Union(nMirr).OrderBy(ni => ni.i).Select(ni => ni.n).ToArray();
        }

        private VirtualMachinePortConfiguration GetVirtualMachinePort(IVirtualizationManagementService service, NetworkConfiguration network, string virtualMachineId, StoragePort port)
        {
            // The address comes from the storage server's own port configuration, not from a query
            // to the hypervisor.
            NetIpConfiguration node = port.IpConfiguration;
            return new VirtualMachinePortConfiguration()
            {
                NetworkName = network.Name,
                IpAddress = node.IpAddresses.First(ip => ip.IsIpv4).IpAddress
            };
        }

        /// <summary>
        /// Follows the virtualization WMI associations from the virtual machine through its network
        /// adapter and virtual switch to the host's switch port named after the network, then reads
        /// that host adapter's IPv4 address.
        /// </summary>
        private HostPortConfiguration GetHostPort(IVirtualizationManagementService service, NetworkConfiguration network, string virtualMachineId, StoragePort storagePort)
        {
            // The machine id is escaped before being placed in the query filter.
            Msvm_ComputerSystem virtualMachine = service.GetInstances<Msvm_ComputerSystem>("Name=\"" + ManagementService.EscapeParam(virtualMachineId) + "\"").First();
            Msvm_VirtualSystemSettingData virtualMachineSettingsData = service.GetAssociators<Msvm_VirtualSystemSettingData>(virtualMachine.Path).First();
            // Picks the VM's synthetic adapter whose MAC address equals that of the storage port's
            // adapter; First throws if none matches.
            Msvm_SyntheticEthernetPortSettingData ports = service.GetAssociators<Msvm_SyntheticEthernetPortSettingData>(virtualMachineSettingsData.Path).First(p => storagePort.IpConfiguration.Adapter.MacAddress.Equals(p.Address));

            Msvm_EthernetPortAllocationSettingData port = service.GetAssociators<Msvm_EthernetPortAllocationSettingData>(ports.Path).FirstOrDefault();
            // No allocation data means the adapter is not attached to any virtual switch.
            if (port == null)
            {
                throw new Exception("VM_PORT_NOT_CONNECTED [Host='" + service.FullyQualifiedName + "', Vm='" + virtualMachine.ElementName + "', Port='" + ports.ElementName + "'].");
            }

            Msvm_EthernetSwitchPort virtualEthernetSwitchPort = service.GetAssociators<Msvm_EthernetSwitchPort>(port.Path).First();
            Msvm_VirtualEthernetSwitch virtualEthernetSwitch = service.GetAssociators<Msvm_VirtualEthernetSwitch>(virtualEthernetSwitchPort.Path).First();
            // The host side of the switch is found by a port whose element name equals the network
            // name exactly.
            Msvm_EthernetSwitchPort hostEthernetSwitchPort = service.GetAssociators<Msvm_EthernetSwitchPort>(virtualEthernetSwitch.Path).FirstOrDefault(p => p.ElementName.Equals(network.Name));
            if (hostEthernetSwitchPort == null)
            {
                throw new Exception("HOST_PORT_NOT_FOUND [Host='" + service.FullyQualifiedName + "', Port='" + network.Name + "'].");
            }

            MSFT_NetAdapter hostAdapter = service.GetHostAdapter(hostEthernetSwitchPort);
            // Reads the active, not persistent, IP configuration of that host adapter.
            NetIpConfiguration hostIpConfig = service.GetNetIpConfiguration(hostAdapter.Name, NetPolicyStore.ActiveStore);

            return new HostPortConfiguration()
            {
                NetworkName = network.Name,
                IpAddress = hostIpConfig.IpAddresses.First(ip => ip.IsIpv4).IpAddress
            };
        }

        /// <summary>
        /// Asks the storage server, using the storage connection credential, which hypervisor hosts
        /// it and under which machine id; the hypervisor is then contacted with the hypervisor
        /// credential.
        /// </summary>
        private IVirtualizationManagementService GetHostService(StorageServer storageServer, out string virtualMachineId)
        {
            IDictionary<string, object> virtualMachineParams = ManagementProxy.Connect(storageServer.Server.HostName, StorageServerConnection.Credential).GetVirtualMachineParameters();

            // Throws if the returned parameters lack HostName or VirtualMachineId, or hold
            // non-string values.
            IVirtualizationManagementService api = VirtualizationManagementProxy.Connect((string)virtualMachineParams["HostName"], _hypervisorCredential);
            virtualMachineId = (string)virtualMachineParams["VirtualMachineId"];

            return api;
        }
    }
}
