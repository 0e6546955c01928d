/*
 * Extends a running Hyper-V guest OS deployment with more hypervisor nodes. Registered actions
 * first verify the initial storage server connection and discover the existing deployment into
 * Configuration.DiscoveredConfiguration, which the filtering, network and iSCSI steps later read,
 * so discovery has to run before them. Nodes already in the discovered deployment are dropped. The
 * rest get computer names, new virtual switches on free physical adapters, and network bindings,
 * and from those bindings, virtual ports with addresses. New nodes are then connected to the
 * existing iSCSI target ports, and existing nodes to the new ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Xml.Serialization;
using EvveVex.Integrations.Common.Management;
using EvveVex.Integrations.Common.Net;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Common.Executive;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate;
using IPAddress = System.Net.IPAddress;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public class HypervGuestOsScalabilityTemplate : HypervGuestOsTemplate<HypervGuestOsScalabilityConfiguration> {

        /// <summary>
        /// Expression-bodied, so every read calls ApplyFragments on the scalability resource again;
        /// nothing is cached.
        /// </summary>
        public override string[] Meta => ApplyFragments(Resources.HypervGuestOsScalability);

        /// <summary>
        /// Keeps every action the base class registers and adds the discovery group after them.
        /// </summary>
        public override void SetMethods() {
            base.SetMethods();
            SetDiscover();
        }

        protected virtual void SetDiscover() {
            SetDiscover("Discover");
        }
        /// <summary>
        /// Child keys are formed by appending ^Name to the parent key, so the default call
        /// registers Discover^ConnectInitialStorageServer and then Discover^DiscoverEnvironment.
        /// </summary>
        protected virtual void SetDiscover(String actionKey) {
            SetConnectInitialStorageServer(actionKey + "^ConnectInitialStorageServer");
            SetDiscoverEnvironment(actionKey + "^DiscoverEnvironment");
        }
        /// <summary>
        /// Base query registrations come first under the same key; FilterExistingNodes is appended
        /// after them.
        /// </summary>
        protected override void SetQueryData(string actionKey) {
            base.SetQueryData(actionKey);
            SetFilterExistingNodes(actionKey + "^FilterExistingNodes");
        }
        /// <summary>
        /// The existing-node work is registered after the base HVSAN configuration steps, under the
        /// ModifyExistingNodes child key.
        /// </summary>
        protected override void SetConfigureHvsan(String actionKey) {
            base.SetConfigureHvsan(actionKey);
            SetModifyExistingNodes(actionKey + "^ModifyExistingNodes");
        }
        protected virtual void SetModifyExistingNodes(String actionKey) {
            SetConnectExistingNodesToTargets(actionKey + "^ConnectExistingNodesToTargets");
        }
        protected virtual void SetConnectInitialStorageServer(String actionKey) {
            // Only checks that the initial host can be reached with its credential; the action
            // returns Completed without storing any result.
            SetMethod(actionKey, (parent, e) => {
                var connectionData = Configuration.InitialConnection;

                /* Verify storage server connection */
                new ExecutiveConnectionPrerequisite {
                    ComputerName = connectionData.Host,
                    Credential = connectionData.Credential
                }.Execute();

                return OperationActionResult.Completed;
            });
        }
        protected virtual void SetDiscoverEnvironment(String actionKey) {
            SetMethod(actionKey, (parent, e) => {
                 
                var credential = Configuration.HostCredential;
                // Discovery uses the initial storage server connection together with the host
                // credential. Its result is read later as
                // IGuestOsConfiguration<HypervXmlConfigurationTemplate> for its hypervisors,
                // networks and virtual ports.
                var discovery = new HypervGuestOsDeploymentDiscovery(Configuration.InitialConnection, credential);
                Configuration.DiscoveredConfiguration = discovery.Discover();

                return OperationActionResult.Completed;
            });
        }
        protected virtual void SetFilterExistingNodes(String actionKey) {
            SetMethod(actionKey, (parent, e) => {

                /* Filter out pre-existing cluster nodes */
                Configuration.Hypervisors = Configuration.Hypervisors
                    .Where(h => !((IGuestOsConfiguration<HypervXmlConfigurationTemplate>)Configuration.DiscoveredConfiguration).Hypervisors.Any(dh => h.Id.Equals(dh.Id)))
                    .ToArray();

                // When every requested host already belongs to the deployment, the action exits
                // with an explanatory detail instead of completing, so no node is added.
                if (!Configuration.Hypervisors.Any()) {
                    parent.Details = Resources.FilterExistingNodesEmptyResult;
                    return OperationActionResult.Exited;
                }

                return OperationActionResult.Completed;
            });
        }

        protected override OperationActionResult BuildDefaultConfigurationMethod(OperationAction parent, ActionResultArguments e) {
            // The DCS admin password is taken from the initial connection's credential rather than
            // asked for separately.
            Configuration.DcsAdminPassword = Configuration.InitialConnection.Credential.SecurePassword;

            var names = new List<String>();
            var hostIpMap = new Dictionary<String, IPAddress>();

            foreach (var hypervisor in Configuration.Hypervisors) {
                var host = Configuration.Inventory.GetItem<HypervHost>(hypervisor.Id);
                hypervisor.Name = host.Id;
                hypervisor.InventoryId = host.Id;
                // The names list gathers the computer names assigned so far in this loop, so each
                // call sees the names of all earlier hosts.
                hypervisor.ComputerName = GetNextComputerName(names, host.Id);
                names.Add(hypervisor.ComputerName);

                // First() throws if DNS returns no address, and Dictionary.Add throws if two
                // hypervisors share an Id.
                var info = Dns.GetHostEntry(hypervisor.Id);
                // The first IPv4 DNS address, or else the first DNS address, is taken as the host's
                // management address. It is used below to flag the adapter carrying it, so that
                // adapter is never given to a new switch.
                hostIpMap.Add(hypervisor.Id, info.AddressList.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? info.AddressList.First());
            }

            // Every adapter in the inventory is copied, not only adapters of the requested hosts.
            // IsManagement is set when one of its IPv4 addresses equals the address resolved for
            // its host.
            Configuration.PhysicalAdapters = Configuration.Inventory.GetItems<PhysicalAdapter>()
                .Select(a => new PhysicalAdapterConfiguration {
                    HypervisorId = a.HypervisorId,
                    Id = a.Id,
                    InventoryId = a.Id,
                    DeviceId = a.DeviceId,
                    Name = a.Name,
                    SystemName = a.SystemName,
                    IsBound = a.IsBound,
                    VirtualSwitchId = a.VirtualSwitchId,
                    IsManagement= a.IpAddressesV4 != null && a.IpAddressesV4.Contains(hostIpMap[a.HypervisorId]),
                    IsPreconfigured = a.IsPreconfigured,
                    IsClusterRole = a.IsClusterRole
                })
                .ToArray();

            // Inventory switches are kept in the list so that new switch names are chosen around
            // them. New switches are appended as each host is processed.
            var virtualSwitches = Configuration.Inventory.GetItems<VirtualSwitch>()
                .Select(s => new VirtualSwitchConfiguration {
                    HypervisorId = s.HypervisorId,
                    Id = s.Id,
                    InventoryId = s.Id,
                    Name = s.Name,
                    BandwidthReservationMode = s.BandwidthReservationMode
                })
                .ToList();

            Configuration.Networks = ((IGuestOsConfiguration<HypervXmlConfigurationTemplate>)Configuration.DiscoveredConfiguration).Networks;

            // Per host, only adapters that are unbound, not preconfigured, not carrying the
            // management address and not in a cluster role may receive a new switch.
            var adapterMap = Configuration.Hypervisors
                .ToDictionary(
                    h => h,
                    h => Configuration.PhysicalAdapters
                        .Where(a => a.HypervisorId.Equals(h.Id))
                        .Where(a => !a.IsBound && !a.IsPreconfigured && !a.IsManagement && !a.IsClusterRole)
                        .ToArray()
                );

            // The smallest free-adapter count over all hosts sets the layout, so every host gets
            // the same switch plan. Min throws on an empty map, so at least one hypervisor is
            // needed.
            var bindAdapterPerNodePerNetwork = adapterMap.Min(c => c.Value.Length);
            var networkCount = Configuration.Networks.Length;
            var networkBindings = new List<NetworkBinding>();

            // One switch per network when every host has at least as many free adapters as there
            // are networks. For example, 3 networks and 4 free adapters give 3 switches on
            // adapters 0, 1 and 2, each bound to one network.
            if (networkCount <= bindAdapterPerNodePerNetwork) {
                foreach(var host in Configuration.Hypervisors) {
                    var vswitches = new List<VirtualSwitchConfiguration>();
                    var adapters = adapterMap[host]
                        .Where(a => String.IsNullOrWhiteSpace(a.VirtualSwitchId))
                        .ToArray();

                    for (var netIdx = 0; netIdx < networkCount; netIdx++) {
                        // Names from switches created for this host in this loop and from all
                        // switches already known for it are passed in, so GetNextName can avoid
                        // them.
                        var virtualSwitchNames = vswitches.Select(s => s.Name).ToList();
                        virtualSwitchNames.AddRange(virtualSwitches
                            .Where(s => s.HypervisorId.Equals(host.Id))
                            .Select(s => s.Name)
                        );

                        var virtualSwitchName = Helpers.NetworkName.GetNextName(virtualSwitchNames.ToArray(), GuestOsResources.VirtualSwitchBaseName);
                        var virtualSwitch = new VirtualSwitchConfiguration {
                            HypervisorId = host.Id,
                            Id = String.Format("{0}", Guid.NewGuid()),
                            Name = virtualSwitchName,
                            BandwidthReservationMode = BandwidthReservationMode.Weight,
                            Operation = ConfigurationOperation.Add
                        };

                        // Network netIdx always goes to the free adapter at the same index,
                        // keeping the adapter order and the network order aligned.
                        adapters[netIdx].VirtualSwitchId = virtualSwitch.Id;
                        vswitches.Add(virtualSwitch);

                        networkBindings.Add(new NetworkBinding {
                            NetworkName = Configuration.Networks[netIdx].Name,
                            HypervisorId = host.Id,
                            VirtualSwitchId = virtualSwitch.Id
                        });
                    }

                    virtualSwitches.AddRange(vswitches);
                }
            } else if (bindAdapterPerNodePerNetwork == 1) {
                // Reached when there are more networks than free adapters and the smallest count
                // is 1. Each host then gets a single new switch that carries every network.
                foreach (var host in Configuration.Hypervisors) {
                    // First throws if none of the host's free adapters is without a switch id.
                    var adapter = adapterMap[host].First(a => String.IsNullOrWhiteSpace(a.VirtualSwitchId));

                    var virtualSwitchName = Helpers.NetworkName.GetNextName(
                        virtualSwitches.Where(s => s.HypervisorId.Equals(host.Id)).Select(s => s.Name).ToArray(),
                        GuestOsResources.VirtualSwitchBaseName
                    );

                    var virtualSwitch = new VirtualSwitchConfiguration {
                        HypervisorId = host.Id,
                        Id = String.Format("{0}", Guid.NewGuid()),
                        Name = virtualSwitchName,
                        BandwidthReservationMode = BandwidthReservationMode.Weight,
                        Operation = ConfigurationOperation.Add
                    };

                    adapter.VirtualSwitchId = virtualSwitch.Id;

                    // For example, 3 networks give three bindings on this host, all pointing at
                    // the one new switch.
                    networkBindings.AddRange(Configuration.Networks
                        .Select(network => new NetworkBinding {
                            NetworkName = network.Name,
                            HypervisorId = host.Id,
                            VirtualSwitchId = virtualSwitch.Id
                        })
                    );

                    virtualSwitches.Add(virtualSwitch);
                }
            } else if (bindAdapterPerNodePerNetwork > 1) {
                // Reached when there are more networks than free adapters and at least 2 are free.
                // The first management network gets a dedicated switch on adapter 0, and the
                // remaining networks share the other adapters. First throws if no management
                // network exists.
                var mgmtNet = Configuration.Networks.First(n => n.NetworkType == NetworkType.Management);
                // The primary management network is excluded by a case-insensitive name
                // comparison; the other management networks are queued along with the volume
                // networks.
                var mgmtNets = Configuration.Networks.Where(n => !n.Name.Equals(mgmtNet.Name, StringComparison.OrdinalIgnoreCase) && n.NetworkType == NetworkType.Management).OrderByDescending(n => n.Name).ToArray();
                var targetNets = Configuration.Networks.Where(n => n.NetworkType == NetworkType.Target).OrderByDescending(n => n.Name).ToArray();
                var mirrorNets = Configuration.Networks.Where(n => n.NetworkType == NetworkType.Mirror).OrderByDescending(n => n.Name).ToArray();
                var volumeNetQueue = new List<NetworkConfiguration>();

                // The queue interleaves one target, one mirror and one management network per
                // round. For example, targets TB and TA (sorted descending) and mirror MA give the
                // queue TB, MA, TA. Networks of any other type are not queued.
                var maxNicBalance = Math.Max(Math.Max(mgmtNets.Length, targetNets.Length), mirrorNets.Length);
                for(var i = 0; i < maxNicBalance; i++) {
                    if (i < targetNets.Length)
                        volumeNetQueue.Add(targetNets[i]);
                    if (i < mirrorNets.Length)
                        volumeNetQueue.Add(mirrorNets[i]);
                    if (i < mgmtNets.Length)
                        volumeNetQueue.Add(mgmtNets[i]);
                }


                foreach (var host in Configuration.Hypervisors) {
                    var vswitches = new List<VirtualSwitchConfiguration>();
                    var adapters = adapterMap[host]
                        .Where(a => String.IsNullOrWhiteSpace(a.VirtualSwitchId))
                        .ToArray();

                    var mgmtVirtualSwitchNames = vswitches.Select(s => s.Name).ToList();
                    mgmtVirtualSwitchNames.AddRange(virtualSwitches
                        .Where(s => s.HypervisorId.Equals(host.Id))
                        .Select(s => s.Name)
                    );

                    var mgmtVirtualSwitchName = Helpers.NetworkName.GetNextName(mgmtVirtualSwitchNames.ToArray(), GuestOsResources.VirtualSwitchBaseName);
                    var mgmtVirtualSwitch = new VirtualSwitchConfiguration {
                        HypervisorId = host.Id,
                        Id = String.Format("{0}", Guid.NewGuid()),
                        Name = mgmtVirtualSwitchName,
                        BandwidthReservationMode = BandwidthReservationMode.Weight,
                        Operation = ConfigurationOperation.Add
                    };

                    // Adapter 0 is kept for management; the volume switches use adapters from the
                    // highest index down to 1.
                    adapters[0].VirtualSwitchId = mgmtVirtualSwitch.Id;
                    vswitches.Add(mgmtVirtualSwitch);

                    networkBindings.Add(new NetworkBinding {
                        NetworkName = mgmtNet.Name,
                        HypervisorId = host.Id,
                        VirtualSwitchId = mgmtVirtualSwitch.Id
                    });

                    // Counts exclude the management adapter and the management network.
                    // volumeNetCount equals the queue length only when every other network is of
                    // the target, mirror or management type.
                    var volAdapterCnt = bindAdapterPerNodePerNetwork - 1;
                    var volumeNetCount = networkCount - 1;

                    while (volAdapterCnt > 0) {
                        var switchNames = vswitches.Select(s => s.Name).ToList();
                        switchNames.AddRange(virtualSwitches
                            .Where(s => s.HypervisorId.Equals(host.Id))
                            .Select(s => s.Name)
                        );

                        var virtualSwitchName = Helpers.NetworkName.GetNextName(switchNames.ToArray(), GuestOsResources.VirtualSwitchBaseName);
                        var virtualSwitch = new VirtualSwitchConfiguration {
                            HypervisorId = host.Id,
                            Id = String.Format("{0}", Guid.NewGuid()),
                            Name = virtualSwitchName,
                            BandwidthReservationMode = BandwidthReservationMode.Weight,
                            Operation = ConfigurationOperation.Add
                        };

                        adapters[volAdapterCnt].VirtualSwitchId = virtualSwitch.Id;
                        vswitches.Add(virtualSwitch);

                        // Networks are spread as evenly as possible and taken from the end of the
                        // queue. With the queue TB, MA, TA and 2 volume adapters: adapter 2 gets
                        // ceil(3/2)=2 networks (TA, then MA), and adapter 1 gets the remaining 1
                        // (TB).
                        var networksPerAdapter = (int)Math.Ceiling(volumeNetCount / (double)volAdapterCnt);
                        for (var i = 0; i < networksPerAdapter; i++) {
                            networkBindings.Add(new NetworkBinding {
                                NetworkName = volumeNetQueue[volumeNetCount - i - 1].Name,
                                HypervisorId = host.Id,
                                VirtualSwitchId = virtualSwitch.Id
                            });
                        }

                        // Shrinking both counts keeps the next ceiling computed over what is left,
                        // so the last adapter takes exactly the remaining networks.
                        volAdapterCnt--;
                        volumeNetCount -= networksPerAdapter;
                    }

                    virtualSwitches.AddRange(vswitches);
                }
            }

            // When some host has no free adapter and at least one network exists, no branch
            // matches, so no switch or binding is added for any host.
            Configuration.VirtualSwitches = virtualSwitches.ToArray();
            Configuration.NetworkBindings = networkBindings.ToArray();

            return OperationActionResult.Completed;
        }

        /// <summary>
        /// Creates virtual ports network by network and host by host from the bindings built
        /// earlier. It then gives each port on a static network an address, either taken from a
        /// custom port or from the first free address in that network's range.
        /// </summary>
        protected override OperationActionResult BuildNetworkConfigurationMethod(OperationAction parent, ActionResultArguments e) {
            var ping = new Ping();
            var ports = new List<VirtualPortConfiguration>();
            var customPorts = Configuration.CustomPorts ?? new CustomPortConfiguration[] { };
            // Ports of the existing deployment; their addresses are never handed out again.
            var usedPortIps = ((IGuestOsConfiguration<HypervXmlConfigurationTemplate>)Configuration.DiscoveredConfiguration).VirtualPorts;

            foreach (var network in Configuration.Networks) {
                var networkPorts = new List<VirtualPortConfiguration>();

                foreach(var hypervisor in Configuration.Hypervisors) {
                    // Single throws unless there is exactly one binding for this host and network,
                    // so the switch layout must have bound every network on every host.
                    var binding = Configuration.NetworkBindings.Single(b => hypervisor.Id.Equals(b.HypervisorId) && network.Name.Equals(b.NetworkName));
                    for (var i = 0; i < network.PortsPerNetwork; i++) {
                        // For example, network Data with 2 ports per host gives ports named Data 1
                        // and Data 2 with group indexes 0 and 1; with a single port, the name is
                        // just Data.
                        var portName = network.PortsPerNetwork > 1 ? String.Format("{0} {1}", network.Name, i + 1) : network.Name;
                        var port = new VirtualMachinePortConfiguration {
                            HypervisorId = hypervisor.Id,
                            Id = String.Format("{0}", Guid.NewGuid()),
                            NetworkName = network.Name,
                            VirtualSwitchId = binding.VirtualSwitchId,
                            Name = portName,
                            GroupIndex = i
                        };
                        networkPorts.Add(port);

                        // A custom port entry matching host, network and group index is linked to
                        // the new port by its id, which the address step below uses to keep the
                        // custom address.
                        var custom = customPorts.FirstOrDefault(p => port.HypervisorId.Equals(p.HypervisorId) && port.NetworkName.Equals(p.NetworkName) && port.GroupIndex == p.GroupIndex);
                        if (custom != null)
                            custom.VirtualPortId = port.Id;
                    }

                    // Target networks also get one host port per hypervisor, which shares the
                    // network's switch and takes an address from the same pool.
                    if (network.NetworkType == NetworkType.Target) {
                        var hostPort = new HostPortConfiguration {
                            HypervisorId = hypervisor.Id,
                            Id = String.Format("{0}", Guid.NewGuid()),
                            NetworkName = network.Name,
                            VirtualSwitchId = binding.VirtualSwitchId,
                            Name = network.Name
                        };
                        networkPorts.Add(hostPort);
                    }
                }

                // When UseDhcp is set, ports keep no assigned address here.
                if (!network.UseDhcp) {
                    var dhcpNet = new IPNetwork(network.Network, network.Cidr);
                    // One enumerator serves all ports of this network, so each port continues from
                    // where the previous one stopped and no address is given twice. Ports are
                    // served in creation order, host by host.
                    var addresses = dhcpNet.GetUsableIPAddresses(network.Network).GetEnumerator();

                    foreach (var port in networkPorts) {

                        var customPort = customPorts.FirstOrDefault(p => port.Id.Equals(p.VirtualPortId));
                        if (customPort != null) {
                            port.IpAddress = customPort.IpAddress;
                            continue;
                        }

                        var ipAddressAvailable = false;
                        do {
                            // Running out of usable addresses aborts the whole method with the
                            // network name in the message.
                            if (!addresses.MoveNext())
                                throw new Exception("INSUFFICIENT_NETWORK_IPADDRESSES " + network.Name);
                            if (addresses.Current == null)
                                continue;

                            // Addresses reserved by any custom port, or used by a port of the
                            // existing deployment, are skipped, even on another network.
                            if (customPorts.Any(p => addresses.Current.Equals(p.IpAddress)))
                                continue;
                            if (usedPortIps.Any(p => addresses.Current.Equals(p.IpAddress)))
                                continue;

                            try {
                                // An address is taken only if it does not answer within 500 ms. A
                                // ping that throws leaves the flag false, so that address is
                                // skipped and the loop moves to the next one.
                                var pingReply = ping.Send(addresses.Current, 500);
                                if (pingReply == null || pingReply.Status != IPStatus.Success) {
                                    port.IpAddress = addresses.Current;
                                    ipAddressAvailable = true;
                                }

                            } catch { }

                        } while (!ipAddressAvailable);
                    }
                }


                // Mirror and target networks take their configured weight; any other type gets 0,
                // and a weight of 0 or less leaves the ports untouched.
                var bandwidthWeight = network.NetworkType == NetworkType.Mirror 
                    ? Configuration.MirrorBandwidthWeight 
                    : network.NetworkType == NetworkType.Target 
                        ? Configuration.TargetBandwidthWeight
                        : 0;

                if (bandwidthWeight > 0) {
                    foreach (var port in networkPorts) {
                        port.BandwidthWeight = bandwidthWeight;
                    }
                }    
                
                ports.AddRange(networkPorts);
            }

            Configuration.VirtualPorts = ports.ToArray();

            return OperationActionResult.Completed;
        }

        protected override OperationActionResult HvsanConnectMethod(OperationAction parent, ActionResultArguments e) {
            try {
                // Existing service proxy connections are dropped first; a failure while
                // disconnecting is ignored so that the connection check still runs.
                ServiceProxy.DisconnectAll();
            } catch { }

            var connection = Configuration.InitialConnection;

            /* Test storage server connection */
            new ExecutiveConnectionPrerequisite {
                ComputerName = connection.Host,
                Credential = connection.Credential
            }.Execute();

            // The initial connection is reused as the server group connection for the later steps.
            Configuration.ServerGroupConnection = connection;

            return OperationActionResult.Completed;
        }

        protected override OperationActionResult ConnectToTargetsMethod(OperationAction parent, ActionResultArguments e) {
            // After the base connections, the new host is also logged into the existing
            // deployment's target ports. Evaluation is deferred, and First throws if a port's
            // network name is not among the discovered networks.
            base.ConnectToTargetsMethod(parent, e);
            var hypervisor = ((HypervDeploymentTask)GetActionClientTask(parent)).HostConnection;
            var targetPorts = ((IGuestOsConfiguration<HypervXmlConfigurationTemplate>)Configuration.DiscoveredConfiguration).VirtualPorts.OfType<VirtualMachinePortConfiguration>()
                .Where(p => {
                    var network = ((IGuestOsConfiguration<HypervXmlConfigurationTemplate>)Configuration.DiscoveredConfiguration).Networks.First(n => n.Name.Equals(p.NetworkName));
                    return network.NetworkType == NetworkType.Target;
                });

            new ConnectToIscsiTargetAction {
                ComputerName = hypervisor.Host,
                Credential = hypervisor.Credential,
                IscsiTargets = targetPorts.Select(p => p.IpAddress.ToString()).ToArray()
            }.Execute();

            return OperationActionResult.Completed;
        }

        protected virtual void SetConnectExistingNodesToTargets(String actionKey) {
            SetMethod(actionKey, (parent, e) =>
            {

                // The new target ports, built by BuildNetworkConfigurationMethod; ToArray fixes
                // the list once for every host.
                var targetPorts = Configuration.VirtualPorts.OfType<VirtualMachinePortConfiguration>()
                    .Where(p => {
                        var network = Configuration.Networks.First(n => n.Name.Equals(p.NetworkName));
                        return network.NetworkType == NetworkType.Target;
                    })
                    .ToArray();

                // Every discovered host is cast to HypervHostConfiguration for its connection, and
                // that cast throws for any other type. Each host gets the full list of new target
                // addresses.
                var iscsiActions = ((IGuestOsConfiguration<HypervXmlConfigurationTemplate>)Configuration.DiscoveredConfiguration).Hypervisors.Cast<HypervHostConfiguration>()
                    .Select(hypervisor => new ConnectToIscsiTargetAction {
                        ComputerName = hypervisor.Connection.Host,
                        Credential = hypervisor.Connection.Credential,
                        IscsiTargets = targetPorts.Select(p => p.IpAddress.ToString()).ToArray()
                    });


                // The actions are built lazily and run one after another; an exception from one
                // stops the remaining hosts.
                foreach (var action in iscsiActions) {
                    action.Execute();
                }

                return OperationActionResult.Completed;
            });
        }
    }
}
