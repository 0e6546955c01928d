/*
 * Registers the storage-server and cluster setup steps of a Proxmox guest OS deployment as
 * handlers, each bound by SetMethod to an action key. Each handler reads the shared Configuration,
 * fills in an action object (usually with the ServerGroupConnection host and credential) and runs
 * it with Execute. Some handlers loop over Configuration.Tasks, Hypervisors or VirtualPorts and
 * run one action per entry. Per-client steps are bound under the Clients node with keys built as
 * the child's NameKey plus "^" and a step name. Some handlers return Stop when an action result is
 * Failed; the others return Continue without looking at the result.
 */
namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS
{
    using Engine.Model;
    using System.Windows;
    using Engine.Common;
    using Engine.Common.Collections;
    using XmlTemplate;
    using System.Linq;
    using System.Collections.Generic;
    using Common.Entity;
    using EvveVex.SmartDeployment.Actions.Installation;
    using Config;
    using Actions.Update;
    using EvveVex.SmartDeployment.Actions.ProxmoxGuestOs;
    using Integrations.Common.Core;
    using Integrations.Common.Net;

    public abstract partial class ProxmoxGuestOsTemplate<T> : GuestOsTemplate<T, ProxmoxXmlConfigurationTemplate> where T : ProxmoxGuestOsConfiguration<T>, new()
    {
        /// <summary>
        /// For each task, gives every virtual machine port on that task's hypervisor an alias and a
        /// description on the server group host. The port's MAC address in prefix form identifies
        /// it.
        /// </summary>
        protected virtual void SetPortNames(string actionKey)
        {
            SetMethod(actionKey,
                (parent, e) =>
                {
                    var adminConnection = Configuration.ServerGroupConnection;

                    var hypervisors = Configuration.Tasks;
                    foreach (var task in hypervisors)
                    {
                        // Process any port definitions for storage providers
                        var portDefinitions = Configuration.VirtualPorts.OfType<VirtualMachinePortConfiguration>().Where(a => a.HypervisorId.Equals(task.HypervisorId)).ToArray();
                        // A port is matched to its task by HypervisorId, so a port whose
                        // HypervisorId matches no task is never named.
                        foreach (var port in portDefinitions)
                        {
                            // First throws InvalidOperationException when no network has the
                            // port's NetworkName, which ends the handler partway through the
                            // ports.
                            var networkDefinition = Configuration.Networks.First(n => n.Name.Equals(port.NetworkName));
                            var action = new ServerPortNameInstallAction
                            {
                                ComputerName = adminConnection.Host,
                                Credential = adminConnection.Credential,

                                PhysicalName = port.MacAddress.ToPrefixMacString(),
                                Alias = port.Name,
                                Description = Configuration.PortDescriptionMap[networkDefinition.NetworkType]
                            };
                            // The result of Execute is not read, so a failed rename does not stop
                            // the remaining ports or return Stop.
                            action.Execute();
                        }
                    }
                    return OperationActionResult.Continue;
                });
        }

        protected virtual void SetPortIqn(string actionKey)
        {
            SetMethod(actionKey,
                (parent, e) =>
                {
                    return OperationActionResult.Continue;
                });
        }

        /// <summary>
        /// Walks the same task and port set as SetPortNames, but assigns each port a role. The role
        /// is looked up by the type of the port's network instead of a description.
        /// </summary>
        protected virtual void SetPortRoles(string actionKey)
        {
            SetMethod(actionKey,
                (parent, e) =>
                {
                    var adminConnection = Configuration.ServerGroupConnection;

                    var hypervisors = Configuration.Tasks;
                    foreach (var task in hypervisors)
                    {
                        // Process any port definitions for storage providers
                        var portDefinitions = Configuration.VirtualPorts.OfType<VirtualMachinePortConfiguration>().Where(a => a.HypervisorId.Equals(task.HypervisorId)).ToArray();
                        foreach (var port in portDefinitions)
                        {
                            var networkDefinition = Configuration.Networks.First(n => n.Name.Equals(port.NetworkName));
                            var action = new ServerPortRoleInstallAction
                            {
                                ComputerName = adminConnection.Host,
                                Credential = adminConnection.Credential,

                                PhysicalName = port.MacAddress.ToPrefixMacString(),
                                PortRole = Configuration.PortRoleMap[networkDefinition.NetworkType]
                            };
                            action.Execute();
                        }
                    }
                    return OperationActionResult.Continue;
                });
        }

        /// <summary>
        /// Finds the first action-tree node whose Operation tag equals ClientsTag and binds the
        /// per-client handlers for each of its direct children.
        /// </summary>
        protected virtual void SetClientsMethods()
        {
            // First throws if no node carries the tag, and the cast throws if a node's Data is not
            // an Operation.
            var clientsTree = Actions.AllNodes.First(s => ClientsTag.Equals(((Operation)s.Data).Tag));
            foreach (var candidate in clientsTree.Children)
            {
                SetClientMethods(candidate);
            }
        }

        /// <param name="action"></param>
        protected virtual void SetClientMethods(NTree<Action> action)
        {
            // Keys are composed from the child's NameKey, so a child keyed "X" gets handlers at
            // "X^ConnectMirrorPorts", "X^CreateDiskPool" and "X^SetBackupFolder".
            var actionKey = action.NameKey;
            SetConnectMirrorPorts(actionKey + "^ConnectMirrorPorts");
            SetCreateDiskPool(actionKey + "^CreateDiskPool");
            SetBackupFolder(actionKey + "^SetBackupFolder");
        }

        protected virtual void SetConnectMirrorPorts(string actionKey)
        {
            SetMethod(actionKey,
                (parent, e) =>
                {
                    // The client task is resolved from the parent node passed in when the handler
                    // runs, so each child acts only on its own storage server.
                    var deploymentTask = GetActionClientTask(parent);

                    var connection = Configuration.ServerGroupConnection;

                    var connectMirrorPortsAction = new ConnectMirrorPortsAction
                    {
                        ComputerName = connection.Host,
                        Credential = connection.Credential,
                        ServerId = deploymentTask.StorageServerId,
                    };

                    connectMirrorPortsAction.Execute();

                    return OperationActionResult.Continue;
                });
        }

        /// <summary>
        /// Runs TemplateInstallAction once for each task, against that task's storage server. No
        /// result is checked, so the step returns Continue even if an install fails.
        /// </summary>
        protected virtual void SetCreateTemplate(string actionKey)
        {
            SetMethod(actionKey,
                (parent, e) =>
                {
                    // With AutoCreatePool off, the step reports Skipped and no action runs.
                    if (!Configuration.AutoCreatePool)
                    {
                        return OperationActionResult.Skipped;
                    }

                    var deploymentTask = Configuration.Tasks;
                    foreach (var task in deploymentTask)
                    {
                        var connection = Configuration.ServerGroupConnection;
                        var newPoolServiceAction = new TemplateInstallAction
                        {
                            ComputerName = connection.Host,
                            Credential = connection.Credential,
                            ServerId = task.StorageServerId,
                        };

                        newPoolServiceAction.Execute();
                    }

                    return OperationActionResult.Continue;
                });
        }

        /// <param name="actionKey"></param>
        protected virtual void SetCreateDiskPool(string actionKey)
        {
            SetMethod(actionKey,
                (parent, e) =>
                {
                    // The same AutoCreatePool switch as the template step, so pools are created
                    // only when automatic pool creation is on.
                    if (!Configuration.AutoCreatePool)
                    {
                        return OperationActionResult.Skipped;
                    }

                    var deploymentTask = GetActionClientTask(parent);

                    var connection = Configuration.ServerGroupConnection;

                    // The cast throws InvalidCastException if the client task is not a
                    // ProxmoxDeploymentTask.
                    var hostName = ((ProxmoxDeploymentTask)deploymentTask).HostConnection.Host;

                    // These defaults hold when no pool setting matches the host: tier 1, sau 128
                    // and an empty device map.
                    var maxTier = 1;
                    uint sau = 128;
                    var devices = new Dictionary<string, int>();

                    // Host names are compared without regard to case. When several entries match,
                    // later ones overwrite maxTier and sau while devices from all of them
                    // accumulate. For example, entries (MaxTier 2, "256") then (MaxTier 3, "x")
                    // give maxTier 3 and sau 256.
                    foreach (var poolSetting in Configuration.PoolSettings)
                    {
                        if (!poolSetting.HostName.Equals(hostName, System.StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        maxTier = poolSetting.MaxTier;
                        // A SauSize that fails to parse leaves sau as it was (the default 128); a
                        // matching entry with valid text such as "256" replaces it.
                        if (uint.TryParse(poolSetting.SauSize, out var sauSize))
                        {
                            sau = sauSize;
                        }
                        foreach (var device in poolSetting.StorageDevices)
                        {
                            if (!device.IsSelected)
                            {
                                continue;
                            }
                            // Dictionary.Add throws ArgumentException if a selected serial id
                            // appears twice across the matching entries. Unselected devices are
                            // never added.
                            devices.Add(device.SerialId, device.Tier);
                        }
                    }
                    // The pool is named after the client task's ComputerName.
                    var poolName = deploymentTask.ComputerName;

                    // Create the disk pool
                    var newPoolAction = new PoolInstallExAction
                    {
                        ComputerName = connection.Host,
                        Credential = connection.Credential,
                        ServerName = poolName,
                        MaxTier = maxTier,
                        SAU = sau,
                        PhysicalDiskSerialIdTierMap = devices
                    };

                    newPoolAction.Execute();

                    return OperationActionResult.Continue;
                });
        }

        /// <param name="actionKey"></param>
        protected virtual void SetBackupFolder(string actionKey)
        {
            SetMethod(actionKey,
                (parent, e) =>
                {
                    // Prepares the backup folder on the client task's storage server, connecting
                    // through the server group host.
                    var deploymentTask = GetActionClientTask(parent);

                    var connection = Configuration.ServerGroupConnection;

                    var action = new BackupPrerequisite
                    {
                        ComputerName = connection.Host,
                        Credential = connection.Credential,
                        ServerId = deploymentTask.StorageServerId,
                    };

                    action.Execute();

                    return OperationActionResult.Continue;
                });
        }

        /// <summary>
        /// Installs the plugin on each hypervisor by name, using the cluster connection's
        /// credential rather than the server group's.
        /// </summary>
        protected virtual void SetInstallEvvevexPlugin(string actionKey)
        {
            SetMethod(actionKey,
                (parent, e) =>
                {
                    // The cast throws if Configuration is not a ProxmoxGuestOsConfiguration<T>.
                    var proxmoxCnf = (ProxmoxGuestOsConfiguration<T>)Configuration;

                    var connection = proxmoxCnf.ClusterConnection;

                    foreach (var c in Configuration.Hypervisors)
                    {
                        var action = new InstallProxmoxPlugin
                        {
                            ComputerName = c.Name,
                            Credential = connection.Credential
                        };

                        var actionResult = action.Execute();

                        // The first failure returns Stop, so hypervisors later in the list are
                        // left without the plugin.
                        if (actionResult.State == ResultState.Failed)
                        {
                            return OperationActionResult.Stop;
                        }
                    }

                    return OperationActionResult.Continue;
                });
        }

        /// <param name="actionKey"></param>
        protected virtual void SetAddSSYStorageClass(string actionKey)
        {
            // Gathers target-network ports, hypervisor names and management-network VM addresses
            // into one AddSSYStorageClass call. A Failed result returns Stop.
            SetMethod(actionKey,
                (parent, e) =>
                {
                    var proxmoxCnf = (ProxmoxGuestOsConfiguration<T>)Configuration;
                    var connection = proxmoxCnf.ClusterConnection;

                    // Network types split ports into two sets: Target ports supply the storage
                    // paths and Management ports supply the VM addresses.
                    List<string> targetNetworkNames = Configuration.Networks.Where(p => p.NetworkType == NetworkType.Target).Select(p => p.Name).ToList();
                    List<string> mgmtNetworkNames = Configuration.Networks.Where(p => p.NetworkType == NetworkType.Management).Select(p => p.Name).ToList();


                    // Each target port becomes a map with "Name" set to its network name and
                    // "IpAddress" set to its address text.
                    var ports = Configuration.VirtualPorts.OfType<VirtualMachinePortConfiguration>()
 .Where(p => targetNetworkNames.Contains(p.NetworkName)).Select(p =>
 new Dictionary<string, string>
 {
     { "Name", p.NetworkName },
     { "IpAddress", p.IpAddress.ToString() },
 }).ToList();

                    // Hypervisor names are joined with commas, so hypervisors "pve1" and "pve2"
                    // give "pve1,pve2". An empty list gives an empty string.
                    var nodes = string.Join(",", Configuration.Hypervisors.Select(h => h.Name));

                    var cluster = Configuration.ServerGroupConnection;

                    // Like the target ports above, the ports are matched by NetworkName, so every
                    // port on a management network contributes an address.
                    var vms = string.Join(",",
                    Configuration.VirtualPorts.OfType<VirtualMachinePortConfiguration>()
 .Where(p => mgmtNetworkNames.Contains(p.NetworkName)).Select(p => p.IpAddress.ToString()));

                    var vmUsername = Configuration.AdministratorName;
                    // The administrator password is converted from its secure form to plain text
                    // for the action.
                    var vmPassword = Configuration.AdministratorPassword.ToUnsecureString();

                    // The action runs on the first hypervisor, or on the cluster host when there
                    // are no hypervisors. It uses the server group credential, while the node
                    // login comes from the cluster connection.
                    var action = new AddSSYStorageClass
                    {
                        ComputerName = Configuration.Hypervisors.FirstOrDefault()?.Name ?? connection.Host,
                        Credential = cluster.Credential,
                        NodeUsername = connection.Credential.UserName,
                        NodePassword = connection.Credential.Password,
                        TargetPorts = ports,
                        Nodes = nodes,
                        VMips = vms,
                        VMUserName = vmUsername,
                        VMPassword = vmPassword,
                        isAutoCreatePool = Configuration.AutoCreatePool
                    };

                    var actionResult = action.Execute();

                    if (actionResult.State == ResultState.Failed)
                    {
                        return OperationActionResult.Stop;
                    }

                    return OperationActionResult.Continue;
                });
        }

        /// <summary>
        /// Sets each task's storage server as the preferred server for the client named by that
        /// task's HypervisorId.
        /// </summary>
        protected virtual void SetHostPreferredServer(string actionKey)
        {
            SetMethod(actionKey,
                (parent, e) =>
                {
                    var connection = Configuration.ServerGroupConnection;

                    foreach (var task in Configuration.Tasks)
                    {
                        var action = new ProxmoxPreferredServer
                        {
                            ComputerName = connection.Host,
                            Credential = connection.Credential,
                            ServerId = task.StorageServerId,
                            ClientName = task.HypervisorId
                        };

                        var actionResult = action.Execute();

                        // Any failed task returns Stop and skips the rest.
                        if (actionResult.State == ResultState.Failed)
                        {
                            return OperationActionResult.Stop;
                        }
                    }

                    return OperationActionResult.Continue;
                });
        }

        /// <summary>
        /// Uses the fixed key "Miscellaneous", so the custom scripts handler is bound at
        /// "Miscellaneous^CustomScripts".
        /// </summary>
        protected virtual void SetMiscellaneous()
        {
            SetMiscellaneous("Miscellaneous");
        }

        protected virtual void SetMiscellaneous(string actionKey)
        {
            SetCustomScripts(actionKey + "^CustomScripts");
        }
    }
}
