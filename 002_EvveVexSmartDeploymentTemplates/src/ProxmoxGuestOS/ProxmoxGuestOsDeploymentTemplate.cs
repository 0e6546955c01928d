/*
 * Builds a Proxmox guest deployment configuration from the discovered inventory, assigns addresses
 * to its virtual ports, and then connects to the executive service. All three methods read and
 * write the shared Configuration object, and the order matters: BuildDefaultConfigurationMethod
 * fills Hypervisors, Networks, NetworkBridges, NetworkBindings and CustomPorts.
 * BuildNetworkConfigurationMethod then reads those values (with addressing and expert-mode
 * settings added to networks and custom ports) to create VirtualPorts, and it needs exactly one
 * binding per hypervisor and network. HvsanConnectMethod checks the first task's connection and
 * stores it as the server group connection.
 */
using System.Linq;
using EvveVex.SmartDeployment.Common;
using EvveVex.SmartDeployment.Common.Executive;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Workflow;
using EvveVex.SmartDeployment.Templates.Config;
using System.Net.NetworkInformation;
using EvveVex.SmartDeployment.Templates.ProxmoxGuestOS;
using System.Collections.Generic;
using EvveVex.SmartDeployment.Common.Entity;
using System;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.Integrations.Common.Net;
using System.Net;
using System.Net.Sockets;
using EvveVex.Integrations.Common.Management;
using NetworkName = EvveVex.SmartDeployment.Templates.Helpers.NetworkName;

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS
{
    public class ProxmoxGuestOsDeploymentTemplate : ProxmoxGuestOsTemplate<ProxmoxGuestOsDeploymentConfiguration>
    {
        private const int DelayAfterDiscoverSeconds = 10;

        public override string[] Meta => ApplyFragments(Resources.ProxmoxGuestOs);

        /// <summary>
        /// Copies inventory items into configuration entries and picks how many target and mirror
        /// networks to create from the fewest free adapters on any host. It then gives each free
        /// adapter a new bridge and binds management, target and mirror networks to those bridges.
        /// It returns Failure only when a hypervisor's DNS lookup step throws.
        /// </summary>
        protected override OperationActionResult BuildDefaultConfigurationMethod
            (OperationAction parent, ActionResultArguments e)
        {
            // Names already given out are passed to GetNextComputerName so each hypervisor is
            // offered the list of names taken so far.
            var computerNames = new List<string>();
            var hypervisorIpMap = new Dictionary<string, IPAddress>();

            foreach (var h in Configuration.Hypervisors)
            {
                // The inventory host's Id becomes both the display name and the inventory id of
                // the hypervisor entry.
                var host = Configuration.Inventory.GetItem<ProxmoxHost>(h.Id);
                h.Name = host.Id;
                h.InventoryId = host.Id;
                h.ComputerName = GetNextComputerName(computerNames, host.Id);

                computerNames.Add(h.ComputerName);

                try
                {
                    // Any exception in this step ends the whole method with Failure and a message,
                    // leaving earlier hypervisors already updated. This includes an empty address
                    // list, where First throws, and a repeated hypervisor Id, where Dictionary.Add
                    // throws.
                    var hostEntry = System.Net.Dns.GetHostEntry(h.Id);
                    hypervisorIpMap.Add(h.Id, hostEntry.AddressList.First());
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                    parent.Details.Text = $"DNS resolution failed for host '{h.Id}': {ex.Message}.\nPlease make sure the host is reachable by IP, FQDN, and hostname.";
                    return OperationActionResult.Failure;
                }
            }

            // Each inventory collection is projected into a fresh configuration array that
            // replaces what was there before. The inventory Id is used both as the entry Id and as
            // InventoryId.
            Configuration.VirtualMachines = Configuration.Inventory.GetItems<VirtualMachine>().Select(a => new VirtualMachineConfiguration()
            {
                HypervisorId = a.HypervisorId,
                Id = a.Id,
                InventoryId = a.Id,
                Name = a.Name,
                VMId = a.VMId,
            }).ToArray();

            Configuration.VMStorages = Configuration.Inventory.GetItems<VMDiskStorageDrive>().Select(x => new StorageConfiguration
            {
                HypervisorId = x.HypervisorId,
                Id = x.Id,
                InventoryId = x.Id,
                Name = x.Name,
                UsedSize = x.UsedSize,
                AvailableSize = x.AvailableSize,
                TotalSize = x.TotalSize
            }) .ToArray();

            Configuration.ISOStorages = Configuration.Inventory.GetItems<ISODiskStorageDrive>().Select(x => new StorageConfiguration
            {
                HypervisorId = x.HypervisorId,
                Id = x.Id,
                InventoryId = x.Id,
                Name = x.Name,
                UsedSize = x.UsedSize,
                AvailableSize = x.AvailableSize,
                TotalSize = x.TotalSize
            }) .ToArray();

            Configuration.AvailableDisks = Configuration.Inventory.GetItems<PhysicalDiskDrive>().Select(a => new DiskConfiguration
            {
                HypervisorId = a.HypervisorId,
                Id = a.Id,
                InventoryId = a.Id,
                Name = a.Name,
                GptPartitioned = a.GptPartitioned,
                Size = a.Size,
                Id_Link = a.Id_Link
            }).ToArray();

            Configuration.PhysicalAdapters = Configuration.Inventory.GetItems<ProxmoxPhysicalAdapter>().Select(a => new PhysicalAdapterConfiguration()
            {
                HypervisorId = a.HypervisorId,
                Id = a.Id,
                InventoryId = a.Id,
                DeviceId = a.DeviceId,
                Name = a.Name,
                SystemName = a.SystemName,
                IsBound = a.IsBound,
                NetworkBridgeId = a.NetworkBridgeId,
                IsPreconfigured = a.IsPreconfigured,
                IsActive = a.IsActive
            }).ToArray();

            // Kept as a list rather than an array because the bridges created per host below are
            // appended to it before it is stored.
            var networkBridges = Configuration.Inventory.GetItems<NetworkBridge>().Select(b => new NetworkBridgeConfiguration()
            {
                HypervisorId = b.HypervisorId,
                Id = b.Id,
                InventoryId = b.Id,
                Name = b.Name,
                IsManagement = b.IsManagement,
                IsReadOnly = b.IsReadOnly,
                IsActive = b.IsActive,
                Address = b.Address,
                Netmask = b.Netmask,
                Gateway = b.Gateway,
                VlanAware = b.VlanAware,
                BridgePorts = b.BridgePorts
            }).ToList();

            // Maps each hypervisor to its adapters that are neither bound nor preconfigured,
            // meaning the adapters this method may give new bridges.
            var hosts = Configuration.Hypervisors
                    .ToDictionary(
                        h => h,
                        h => Configuration.PhysicalAdapters.Where(a => a.HypervisorId.Equals(h.Id))
                                    .Where(a => a.IsBound == false && a.IsPreconfigured == false)
                                    .ToArray()
                    );

            // Enumerable.Min throws on an empty sequence, so at least one hypervisor is required.
            // Traced results: 0 to 2 free adapters give 2 networks, 3 to 5 give 4, 6 gives 5, 7
            // gives 6, and 8 or more are capped at 7.
            var minAdapters = hosts.Min(c => c.Value.Length);
            var numNetworks = minAdapters < 6 ? 4 : (minAdapters - 1);
            if (numNetworks > 7)
            {
                numNetworks = 7;
            }
            if (minAdapters <= 2)
            {
                numNetworks = 2;
            }

            // The management network is always first and is the only one of its type; the loop
            // below adds only target and mirror networks.
            var networks = new List<NetworkConfiguration>
                    {
                        new NetworkConfiguration
                        {
                            Name = ProxmoxGuestOSResources.ManagementNetBaseName,
                            NetworkType = NetworkType.Management
                        }
                    };

            // Even steps add a target network and odd steps add a mirror, so 4 yields target,
            // mirror, target, mirror and 5 yields three targets and two mirrors. Each name is
            // chosen against the existing names of the same type only.
            for (var i = 0; i < numNetworks; i++)
            {
                if (i % 2 == 0)
                {
                    networks.Add(new NetworkConfiguration
                    {
                        Name = NetworkName.GetNextName(networks.Where(n => n.NetworkType == NetworkType.Target).Select(n => n.Name).ToArray(), ProxmoxGuestOSResources.TargetNetBaseName),
                        NetworkType = NetworkType.Target
                    });
                }
                else
                {
                    networks.Add(new NetworkConfiguration
                    {
                        Name = NetworkName.GetNextName(networks.Where(n => n.NetworkType == NetworkType.Mirror).Select(n => n.Name).ToArray(), ProxmoxGuestOSResources.MirrorNetBaseName),
                        NetworkType = NetworkType.Mirror
                    });
                }
            }
            Configuration.Networks = networks.ToArray();

            var bindings = new List<NetworkBinding>();
            var customPorts = new List<CustomPortConfiguration>();

            var managementNetworks = Configuration.Networks.Where(n => n.NetworkType == NetworkType.Management).ToArray();
            var mirrorNetworks = Configuration.Networks.Where(n => n.NetworkType == NetworkType.Mirror).ToArray();
            var targetNetworks = Configuration.Networks.Where(n => n.NetworkType == NetworkType.Target).ToArray();

            foreach (var host in Configuration.Hypervisors)
            {
                var adapters = new List<NetworkBridgeConfiguration>();

                // Narrows the free adapters further to those with no bridge yet. The index-based
                // rules below count positions within this array.
                var hostAdapters = hosts[host].Where(a => string.IsNullOrWhiteSpace(a.NetworkBridgeId)).ToArray();

                // The queues are rebuilt for every host, so each host binds the same networks in
                // the same order.
                var targetQueue = new Queue<NetworkConfiguration>(targetNetworks);
                var mirrorQueue = new Queue<NetworkConfiguration>(mirrorNetworks);

                var count = hostAdapters.Length;
                // The loop stops when adapters run out or when both queues are empty. Because it
                // continues while either queue has items, a Dequeue below can still run on an
                // empty queue and throw.
                for (var index = 0; index < count && (targetQueue.Any() || mirrorQueue.Any()); index++)
                {
                    // Collects this host's existing bridge names plus the ones made earlier in
                    // this loop, so GetNextName yields a name unused on this host. Bridges of
                    // other hosts are excluded by HypervisorId.
                    var names = adapters.Select(s => s.Name).ToList();
                    names.AddRange(networkBridges.Where(s => s.HypervisorId.Equals(host.Id)).Select(s => s.Name));

                    var bridgeName = NetworkName.GetNextName(names.ToArray(), ProxmoxGuestOSResources.NetworkBridgeBaseName);

                    // A new bridge gets a random GUID id, the Add operation, VLAN awareness and no
                    // IP settings.
                    var networkBridge = new NetworkBridgeConfiguration()
                    {
                        HypervisorId = host.Id,
                        Id = $"{Guid.NewGuid()}",
                        Name = bridgeName,
                        Operation = ConfigurationOperation.Add,
                        IsReadOnly = false,
                        VlanAware = true,
                        Address = string.Empty,
                        Netmask = string.Empty,
                        Gateway = string.Empty
                    };

                    // Links the adapter and bridge in both directions: the adapter records the
                    // bridge id and the bridge lists the adapter as its port.
                    hostAdapters[index].NetworkBridgeId = networkBridge.Id;
                    networkBridge.BridgePorts = hostAdapters[index].Id;

                    adapters.Add(networkBridge);

                    //If index == 0, they need a management port
                    if (index == 0)
                    {
                        bindings.Add(new NetworkBinding()
                        {
                            NetworkName = managementNetworks.First().Name,
                            HypervisorId = host.Id,
                            NetworkBridgeId = networkBridge.Id
                        });

                        // Every host gets an expert-mode custom port for the management network.
                        // BuildNetworkConfigurationMethod later links it to a virtual port and
                        // takes its address from it rather than auto-assigning one.
                        customPorts.Add(new CustomPortConfiguration()
                        {
                            HypervisorId = host.Id,
                            NetworkName = managementNetworks.First().Name,
                            UseExpertMode = true,
                        });
                    }

                    // Target placement depends on the adapter count. With 1 adapter, index 0 takes
                    // it. With 2 or 3, every nonzero index does. Above 3, odd indexes do. With 6
                    // adapters and 3 targets, indexes 1, 3 and 5 get targets.
                    if (index == 0 && count == 1 || (index != 0 && (count == 2 || count == 3)) || (count > 3 && index != 0 && index % 2 != 0))
                    {
                        bindings.Add(new NetworkBinding()
                        {
                            NetworkName = targetQueue.Dequeue().Name,
                            HypervisorId = host.Id,
                            NetworkBridgeId = networkBridge.Id
                        });
                    }

                    // Mirror placement follows a similar rule. With 1 adapter, index 0 takes it.
                    // With 2 or 3, every nonzero index does. With 4, indexes 1 and 2 do. Above 4,
                    // even nonzero indexes do. So 4 adapters carrying two targets and two mirrors
                    // give index 1 target and mirror, index 2 mirror, and index 3 target.
                    if (index == 0 && count == 1 || (index != 0 && (count == 2 || count == 3)) || (count == 4 && (index == 1 || index == 2)) || (count > 4 && index != 0 && (index % 2) == 0))
                    {
                        bindings.Add(new NetworkBinding()
                        {
                            NetworkName = mirrorQueue.Dequeue().Name,
                            HypervisorId = host.Id,
                            NetworkBridgeId = networkBridge.Id
                        });
                    }
                }
                // Added after the host loop finishes; later hosts do not see these names because
                // the name lookup filters by HypervisorId.
                networkBridges.AddRange(adapters);
            }

            Configuration.NetworkBridges = networkBridges.ToArray();

            Configuration.NetworkBindings = bindings.ToArray();
            Configuration.CustomPorts = customPorts.ToArray();

            return OperationActionResult.Success;
        }

        /// <summary>
        /// For every network and hypervisor, creates PortsPerNetwork virtual machine ports, plus
        /// one host port on target networks, all on the bound bridge. It then gives each port an
        /// address, either from its expert-mode custom port or from the next free address in the
        /// network range.
        /// </summary>
        protected override OperationActionResult BuildNetworkConfigurationMethod
            (OperationAction parent, ActionResultArguments e)
        {
            var ping = new Ping();
            var ports = new List<VirtualPortConfiguration>();
            var customPorts = Configuration.CustomPorts ?? new CustomPortConfiguration[] { };

            foreach (var network in Configuration.Networks)
            {
                var componentPorts = new List<VirtualPortConfiguration>();

                foreach (var hypervisor in Configuration.Hypervisors)
                {
                    // Single throws when a hypervisor has no binding or more than one binding for
                    // this network, so the bindings must cover every pair exactly once.
                    var binding = Configuration.NetworkBindings.Single(b => hypervisor.Id.Equals(b.HypervisorId) && network.Name.Equals(b.NetworkName));

                    // One id is shared by every port this hypervisor gets on this network,
                    // including the host port. The later lookup by VirtualPortId therefore matches
                    // all of them.
                    var id = $"{Guid.NewGuid()}";
                    for (int i = 0; i < network.PortsPerNetwork; i++)
                    {
                        // With more than one port per network, names get a 1-based suffix, so
                        // network "N" with 2 ports yields "N 1" and "N 2"; a single port keeps the
                        // plain name.
                        var name = network.PortsPerNetwork > 1 ? $"{network.Name} {i + 1}" : network.Name;
                        VirtualMachinePortConfiguration port = new VirtualMachinePortConfiguration()
                        {
                            HypervisorId = hypervisor.Id,
                            Id = id,
                            NetworkName = network.Name,
                            NetworkBridgeId = binding.NetworkBridgeId,
                            Name = name,
                            GroupIndex = i
                        };
                        componentPorts.Add(port);

                        // A custom port matches on hypervisor, network name and group index, and
                        // is then tied to the shared port id for the address step below.
                        var customPort = customPorts.FirstOrDefault(p =>
                            port.HypervisorId.Equals(p.HypervisorId) && port.NetworkName.Equals(p.NetworkName) && port.GroupIndex == p.GroupIndex);
                        if (customPort != null)
                        {
                            customPort.VirtualPortId = port.Id;
                        }
                    }

                    if (network.NetworkType == NetworkType.Target)
                    {
                        HostPortConfiguration port = new HostPortConfiguration()
                        {
                            HypervisorId = hypervisor.Id,
                            Id = id,
                            NetworkName = network.Name,
                            NetworkBridgeId = binding.NetworkBridgeId,
                            Name = network.Name
                        };
                        componentPorts.Add(port);
                    }
                }
                //At this point, the creation of the virtual port are completed, so we can do the autoassign stuff
                var ipNetwork = new EvveVex.Integrations.Common.Net.IPNetwork(network.Network, network.Cidr);

                // One enumerator serves all ports of this network across all hypervisors, so each
                // candidate address is tried at most once per network.
                using (var addresses = ipNetwork.GetUsableIPAddresses(network.Network).GetEnumerator())
                {
                    foreach (var port in componentPorts)
                    {
                        var customPort = customPorts.FirstOrDefault(p => port.Id.Equals(p.VirtualPortId));

                        if (customPort != null && customPort.UseExpertMode)
                        {
                            // Host ports take the custom port's InitiatorIP and virtual machine
                            // ports take its IpAddress. An answer to a 500 ms ping counts as a
                            // conflict and aborts the method with an exception.
                            var ipAddress = port is HostPortConfiguration ? customPort.InitiatorIP : customPort.IpAddress;

                            var reply = ping.Send(ipAddress, 500);
                            if (reply?.Status == IPStatus.Success)
                            {
                                throw new Exception($"IP Address conflict for {port.HypervisorId}'s {network.Name} : {ipAddress}");
                            }

                            port.IpAddress = ipAddress;
                            port.VlanId = customPort.VlanId;
                            continue;
                        }

                        // Advances through the range until an address fits. Exhausting the range
                        // throws with the network name. Null entries are skipped, and so are
                        // addresses claimed by any custom port and addresses that answer a ping. A
                        // ping that throws is swallowed and its address is skipped. The continue
                        // jumps to the loop condition, so the search goes on.
                        bool found = false;
                        do
                        {
                            if (addresses.MoveNext() == false)
                            {
                                throw new Exception("INSUFFICIENT_NETWORK_IPADDRESSES " + network.Name);
                            }

                            if (addresses.Current == null) continue;

                            if (customPorts.Any(p => addresses.Current.Equals(p.IpAddress) || addresses.Current.Equals(p.InitiatorIP)) == false)
                            {
                                try
                                {
                                    var pingReply = ping.Send(addresses.Current, 500);
                                    if (pingReply == null || pingReply.Status != IPStatus.Success)
                                    {
                                        port.IpAddress = addresses.Current;
                                        found = true;
                                    }
                                }
                                catch
                                {
                                }
                            }
                        } while (!found);

                    }
                }

                // Only mirror and target networks carry a bandwidth weight; management gets 0. A
                // weight of zero or less leaves the ports' existing values untouched.
                var weight = network.NetworkType == NetworkType.Mirror ? Configuration.MirrorBandwidthWeight :
                             network.NetworkType == NetworkType.Target ? Configuration.TargetBandwidthWeight : 0;
                if (weight > 0)
                {
                    foreach (var port in componentPorts)
                    {
                        port.BandwidthWeight = weight;
                    }
                }

                ports.AddRange(componentPorts);
            }
            // Replaces the whole VirtualPorts array with the ports built in this pass.
            Configuration.VirtualPorts = ports.ToArray();
            return OperationActionResult.Success;
        }

        protected override OperationActionResult HvsanConnectMethod
            (OperationAction parent, ActionResultArguments e)
        {
            // Failures while dropping old proxies are ignored so that a broken earlier connection
            // does not block a new one.
            try
            {
                EvveVex.SmartDeployment.Common.Executive.ServiceProxy.DisconnectAll();
            }
            catch
            {
            }

            // First throws when there are no tasks; only the first task's connection is used.
            var connection = Configuration.Tasks.First().VirtualMachineConnection;

            var validation = new ExecutiveConnectionPrerequisite
            {
                ComputerName = connection.Host,

                Credential = connection.Credential
            };

            validation.Execute();

            // Stored only after Execute returns, so a prerequisite check that throws leaves
            // ServerGroupConnection unchanged.
            Configuration.ServerGroupConnection = connection;

            return OperationActionResult.Success;
        }
    }
}
