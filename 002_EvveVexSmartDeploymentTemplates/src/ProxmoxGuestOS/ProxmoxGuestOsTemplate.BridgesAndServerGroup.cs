/*
 * Registers the workflow methods for a Proxmox guest deployment: removing ISO images and temp
 * files, creating hypervisor bridges, attaching VM network devices, configuring guest and host
 * adapters, and setting up the server group. Each Set method binds a delegate to an action key
 * through SetMethod or SetMethodWithCheck, and the grouping methods build child keys by appending
 * "^Name" to a root key. At run time each delegate resolves its host task from the parent action,
 * reads the shared Configuration, builds remote action objects and executes them. Some delegates
 * turn exceptions into a Failed result with the message in parent.Details, while others let them
 * propagate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvveVex.Integrations.Common.Net;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.ProxmoxGuestOs;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Common;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Workflow;
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.ProxmoxGuestOS.XmlTemplate;
using Action = EvveVex.SmartDeployment.Engine.Model.Action;

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS
{
    public abstract partial class ProxmoxGuestOsTemplate<T> : GuestOsTemplate<T, ProxmoxXmlConfigurationTemplate> where T : ProxmoxGuestOsConfiguration<T>, new()
    {
        /// <summary>
        /// Deletes the sysprep and autounattend ISO images from the task's ISO storage on the
        /// hypervisor. Only the file names are passed, so each file is addressed by name inside
        /// DestinationStorage rather than by its local path.
        /// </summary>
        protected virtual void SetDeleteIsoImages(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                // Retrieve connection data
                var task = (ProxmoxDeploymentTask)GetActionHostTask(parent);
                var hypervisorConnection = task.HostConnection;

                // Specify files to load
                //  * Include pvs-sysprep.iso
                //  * Include autounattend.iso (if defined)
                string[] filesToLoad = new string[]
                {
                    Path.GetFileName(task.SysprepIsoPath),
                    Path.GetFileName(task.AutounattendIsoPath)
                };

                // Remove ISO images
                try
                {
                    // The try block wraps the whole loop, so the first failing deletion ends it.
                    // Later files are not attempted, and the step reports Failed with that
                    // exception's message.
                    foreach (string file in filesToLoad)
                    {
                        // Run the ad-hoc action to remove file
                        var action = new ProxmoxDeleteStorageContentAction();
                        action.ComputerName = hypervisorConnection.Host;
                        action.FileName = file;
                        action.DestinationStorage = task.TargetISOStorageDeviceName;
                        action.Content = "iso";
                        action.Execute();
                    }
                }
                catch (Exception ex)
                {
                    parent.Details = ex.Message;
                    return OperationActionResult.Failed;
                }
                return OperationActionResult.Completed;
            });
        }
        /// <summary>
        /// Recursively deletes the task's temp directory. Any exception, such as a missing
        /// directory, files still in use or a null path, becomes Failed with the message stored in
        /// parent.Details.
        /// </summary>
        protected virtual void SetClearTempDirectory(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                var task = GetActionHostTask(parent);
                try
                {
                    Directory.Delete(task.TempDirectory, true);
                }
                catch (Exception ex)
                {
                    parent.Details = ex.Message;
                    return OperationActionResult.Failed;
                }
                return OperationActionResult.Completed;
            });
        }
        /// <summary>
        /// Child keys hang off the tree node's NameKey, so a root key "Bridges" yields
        /// "Bridges^CreateNetworkBridge".
        /// </summary>
        protected virtual void SetNetworkBridgesMethods(NTree<Action> action)
        {
            var rootKey = action.NameKey;
            SetCreateNetworkBridge(rootKey + "^CreateNetworkBridge");
        }
        protected virtual void SetCreateNetworkBridge(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                var task = (ProxmoxDeploymentTask)GetActionHostTask(parent);
                var bridge = GetActionNetworkBridge(task.HypervisorId, parent);
                var hypervisorConnection = task.HostConnection;
                // Collects the physical adapters on the bridge's hypervisor that are assigned to
                // this bridge. HypervisorId uses default Equals here, which is case-sensitive,
                // unlike the OrdinalIgnoreCase matching in SetAddEthernetPorts.
                var ports = Configuration.PhysicalAdapters.Where(a => a.HypervisorId.Equals(bridge.HypervisorId) && bridge.Id.Equals(a.NetworkBridgeId)).Select(a => a.Name).ToList();
                // Ports are space-separated, so adapters "eno1" and "eno2" give "eno1 eno2". With
                // no matching adapters the string is empty.
                var netStr = string.Join(" ", ports);

                var action = new CreateProxmoxNetwork
                {
                    ComputerName = hypervisorConnection.Host,
                    Iface = bridge.Name,
                    Type = "bridge",
                    AutoStart = true,
                    BridgePorts = netStr
                };
                // There is no try/catch, so a failed creation propagates as an exception instead
                // of returning Failed.
                action.Execute();
                return OperationActionResult.Completed;
            });
        }
        /// <summary>
        /// Builds one VM network device per network binding on this hypervisor, in binding order,
        /// and attaches them all in a single call. First throws InvalidOperationException when a
        /// binding has no matching bridge or no VirtualMachinePortConfiguration with the same
        /// network name.
        /// </summary>
        protected virtual void SetAddEthernetPorts(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                var task = (ProxmoxDeploymentTask)GetActionHostTask(parent);
                var hypervisorConnection = task.HostConnection;

                // Filter networks configuration
                var networks = Configuration.NetworkBindings
                    .Where(n => n.HypervisorId.Equals(task.HypervisorId, StringComparison.OrdinalIgnoreCase)).ToArray();

                // Filter port configuration
                var ports = Configuration.VirtualPorts.OfType<VirtualMachinePortConfiguration>()
                    .Where(a => a.HypervisorId.Equals(task.HypervisorId, StringComparison.OrdinalIgnoreCase)).ToArray();

                // Generate the network mapping
                var map = new Dictionary<int, string>();

                // Keeping track of counter
                int i = 0;

                // Loop thru all networks
                foreach (var net in networks)
                {
                    // Retrieve the network bridge configuration
                    var bridge = Configuration.NetworkBridges.First(b => b.HypervisorId.Equals(task.HypervisorId, StringComparison.OrdinalIgnoreCase) && b.Id.Equals(net.NetworkBridgeId, StringComparison.OrdinalIgnoreCase));

                    // Retrieve the first port configuration
                    var port = ports.First(b => b.NetworkName.Equals(net.NetworkName, StringComparison.OrdinalIgnoreCase));
                    // Stores the device name on the shared port configuration object. If two
                    // bindings share a NetworkName, both resolve to the same first port, and the
                    // later index overwrites the earlier one.
                    port.NetDeviceIndex = $"net{i}";

                    // Configure the network mapping
                    map.Add(i, $"model=virtio,bridge={bridge.Name},queues={Configuration.CpuCount}");
                    // The counter advances once per binding, so map keys run contiguously from 0.
                    // With CpuCount 4 and bridge "vmbr0", the third binding gets "net2" and the
                    // entry "model=virtio,bridge=vmbr0,queues=4" under key 2.
                    i++;
                }

                // Add the network adapter to the VM
                var action = new ProxmoxAttachVmNetworks
                {
                    ComputerName = hypervisorConnection.Host,
                    VirtualMachineId = task.VirtualMachineId,
                    NetworkMapping = map
                };
                // With no bindings for this hypervisor, the map is empty but the attach action
                // still executes.
                action.Execute();
                return OperationActionResult.Completed;
            });
        }
        protected virtual void SetAdapterMethods(NTree<Action> action)
        {
            var rootKey = action.NameKey;
            SetRenameEthernetAdapter(rootKey + "^RenameEthernetAdapter");
            SetRunPortConfigurationScript(rootKey + "^RunPortConfigurationScript");
            SetConfigureEthernetAdapter(rootKey + "^ConfigureEthernetAdapter");
        }
        /// <summary>
        /// Connects to the guest with the VM credential and renames the device found by DeviceId to
        /// the configured adapter name.
        /// </summary>
        protected virtual void SetRenameEthernetAdapter(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                var task = GetActionHostTask(parent);
                var adapter = GetActionAdapter(task.HypervisorId, parent);
                var vmConnection = task.VirtualMachineConnection;

                var action = new RenameNetworkAdapter
                {
                    ComputerName = vmConnection.Host,
                    Credential = vmConnection.Credential,
                    DeviceId = adapter.DeviceId,
                    AdapterName = adapter.Name
                };
                action.Execute();
                return OperationActionResult.Completed;
            });
        }
        protected virtual void SetRunPortConfigurationScript(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                var task = GetActionHostTask(parent);
                var adapter = GetActionAdapter(task.HypervisorId, parent);

                // First throws when the adapter's NetworkName matches no configured network, and
                // the name match is case-sensitive. Adapters on the management network get no port
                // script and return Skipped.
                var network = Configuration.Networks.First(n => n.Name.Equals(adapter.NetworkName));
                if (network.NetworkType == NetworkType.Management)
                    return OperationActionResult.Skipped;

                var vmConnection = task.VirtualMachineConnection;

                // The action identifies the adapter by name, so the guest adapter must already
                // carry adapter.Name. The output log goes to LogFolder, e.g. host "vm01" writes
                // "vm01_Set-iSCSIPortSettingsLog.txt".
                var action = new RunPortConfigurationScriptInstallAction
                {
                    ComputerName = vmConnection.Host,
                    Credential = vmConnection.Credential,
                    __IdentifyByName = true,
                    AdapterName = adapter.Name,
                    Embedded = false,
                    OutputFile = Path.Combine(Configuration.LogFolder, vmConnection.Host + "_Set-iSCSIPortSettingsLog.txt"),
                };
                action.Execute();

                return OperationActionResult.Completed;
            });
        }
        protected virtual void SetConfigureEthernetAdapter(string actionKey)
        {
            // The first delegate applies the adapter settings with NicInstallAction. The second
            // builds a NicPrerequisite from identical inputs and maps its ResultState through
            // FromResultState. Both locate the guest adapter by MAC and derive the port settings
            // with ConvertToPort from the same adapter and network.
            SetMethodWithCheck(actionKey, parent =>
            {
                var task = GetActionHostTask(parent);
                var adapter = GetActionAdapter(task.HypervisorId, parent);
                var network = Configuration.Networks.First(n => n.Name.Equals(adapter.NetworkName));
                var vmConnection = task.VirtualMachineConnection;
                var action = new NicInstallAction
                {
                    ComputerName = vmConnection.Host,
                    Credential = vmConnection.Credential,
                    __IdentifyByMAC = true,
                    HostPort = ConvertToPort(adapter, network)
                };
                action.Execute();
                return OperationActionResult.Completed;
            }, parent =>
            {
                var task = GetActionHostTask(parent);
                var adapter = GetActionAdapter(task.HypervisorId, parent);
                var network = Configuration.Networks.First(n => n.Name.Equals(adapter.NetworkName));
                var vmConnection = task.VirtualMachineConnection;
                var action = new NicPrerequisite
                {
                    ComputerName = vmConnection.Host,
                    Credential = vmConnection.Credential,
                    __IdentifyByMAC = true,
                    HostPort = ConvertToPort(adapter, network)
                };
                return FromResultState(action.Execute().State);
            });
        }
        protected virtual void SetHostAdapterMethods(NTree<Action> action)
        {
            // Host adapter steps share the root key of the given tree node, e.g.
            // "Host^ConfigureHostNetworkBridge" and "Host^ReloadNetworkConfig".
            var rootKey = action.NameKey;
            SetConfigureHostNetworkBridge(rootKey + "^ConfigureHostNetworkBridge");
            SetReloadNetworkConfig(rootKey + "^ReloadNetworkConfig");
        }
        protected virtual void SetConfigureHostNetworkBridge(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                var task = (ProxmoxDeploymentTask)GetActionHostTask(parent);
                var bridge = GetActionHostAdapter(task.HypervisorId, parent);
                // The first binding on this hypervisor that uses this bridge decides the network, so when several
                // networks share a bridge, only the first one's CIDR and name are applied.
                var netBinding = Configuration.NetworkBindings.First(n => n.HypervisorId.Equals(task.HypervisorId) && n.NetworkBridgeId.Equals(bridge.NetworkBridgeId));

                var network = Configuration.Networks.First(n => n.Name.Equals(netBinding.NetworkName));
                var networkBridge = Configuration.NetworkBridges.First(s => s.HypervisorId.Equals(task.HypervisorId) && s.Id.Equals(bridge.NetworkBridgeId));

                // The IP address comes from the host port matched by the host adapter's own
                // NetworkName. The CIDR and comment come from the network resolved through the
                // first binding. Any of these First calls throws if nothing matches.
                var port = Configuration.VirtualPorts.OfType<HostPortConfiguration>().First(c => c.HypervisorId.Equals(task.HypervisorId) && c.NetworkName.Equals(bridge.NetworkName));

                var hyperVisorConnection = task.HostConnection;

                var action = new ProxmoxConfigureHostNetworkBridge
                {
                    ComputerName = hyperVisorConnection.Host,
                    Credential = hyperVisorConnection.Credential,

                    NetworkBridge = networkBridge.Name,
                    IpAddress = port.IpAddress,
                    Cidr = network.Cidr,
                    Comments = network.Name
                };

                try
                {
                    action.Execute();
                }
                catch (Exception ex)
                {
                    // Rethrows with the bridge, network and host in the message and the original
                    // exception as inner. Unlike the ISO cleanup, this step does not convert
                    // failure into a Failed result.
                    throw new Exception("Failed to configure host network bridge " + networkBridge.Name + " for network " + network.Name + " on host " + hyperVisorConnection.Host + ".", ex);
                }
                return OperationActionResult.Completed;
            });
        }
        /// <summary>
        /// The parameterless overload uses "ConfigureSsy" as the root key for every server group
        /// step.
        /// </summary>
        protected virtual void SetConfigureSsy()
        {
            SetConfigureSsy("ConfigureSsy");
        }
        protected virtual void SetConfigureSsy(string actionKey)
        {
            SetHvsanConnect(actionKey + "^Connect");
            SetCreateServerGroup(actionKey + "^CreateServerGroup");
            
            // Wait for ports
            SetWaitPorts(actionKey + "^Ports^WaitPorts");
            SetPortNames(actionKey + "^Ports^SetPortNames");
            SetPortIqn(actionKey + "^Ports^SetPortIqn");
            SetPortRoles(actionKey + "^Ports^SetPortRoles");
            SetClientsMethods();
            SetCreateTemplate(actionKey + "^CreateTemplate");
            SetInstallEvvevexPlugin(actionKey + "^InstallEvvevexPlugin");
            SetAddSSYStorageClass(actionKey + "^AddSSYStorageClass");
            SetHostPreferredServer(actionKey + "^SetHostPreferredServer");
        }
        protected virtual void SetHvsanConnect(string actionKey)
        {
            SetMethod(actionKey, HvsanConnectMethod);
        }
        protected virtual void SetCreateServerGroup(string actionKey)
        {
            SetMethod(actionKey, PairClientDeployServers);
        }
        protected virtual void SetWaitPorts(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                // Retrieve the client connection information
                var clientConnection = Configuration.ServerGroupConnection;

                // Loop thru all tasks
                foreach (var job in Configuration.Tasks)
                {
                    // Retrieve the port configuration of the active task
                    var ports = Configuration.VirtualPorts.OfType<VirtualMachinePortConfiguration>().Where(p => p.HypervisorId.Equals(job.HypervisorId)).ToArray();
                    // For each task, asks the server group host whether that hypervisor's VM ports
                    // are presented. MACs that are empty or shorter than six characters are left
                    // out, and the rest are converted with MacAddress.ToPrefixMacString.
                    var action = new PortPresentedPrerequisite
                    {
                        ComputerName = clientConnection.Host,
                        Credential = clientConnection.Credential,
                        PhysicalNameList = ports.Where(p => !string.IsNullOrEmpty(p.MacAddress) && p.MacAddress.Length >= 6).Select(p => MacAddress.ToPrefixMacString(p.MacAddress)).ToArray()
                    };
                    var result = action.Execute();
                    // The check stops at the first task with missing ports. Later tasks are not
                    // checked, and the missing port names are joined with commas into
                    // parent.Details.
                    if (result.State != ResultState.Completed)
                    {
                        // Return failure
                        parent.Details = string.Format(BaseOsResources.PortsNotInstalled, string.Join(",", result.MissingPorts));
                        // Missing ports yield Warning rather than Failed. Completed is returned
                        // only after every task's ports are reported present.
                        return OperationActionResult.Warning;
                    }
                }
                return OperationActionResult.Completed;
            });
        }
    }
}
