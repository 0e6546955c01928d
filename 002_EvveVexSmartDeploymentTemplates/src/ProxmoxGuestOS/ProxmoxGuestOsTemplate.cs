/*
 * Binds the named steps of a Proxmox guest OS deployment to delegates through SetMethod, for
 * querying the cluster, building an inventory of each node and checking that nodes can hold the
 * new VM. Each group setter builds its child keys as the parent key, a caret and the step name, so
 * derived templates can override one step without touching the rest. The steps share state only
 * through Configuration: the node query replaces Hypervisors, the inventory query then gives each
 * host its Id and target storages, and the RAM, CPU, disk and ping checks read those hosts back.
 * Default configuration, network configuration and the connect step are left to subclasses.
 */
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.ProxmoxGuestOs;
using EvveVex.SmartDeployment.Actions.ProxmoxGuestOs_Common;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.GuestOs;
using EvveVex.SmartDeployment.Templates.Install;
using EvveVex.SmartDeployment.Templates.ProxmoxGuestOS.XmlTemplate;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS
{
    public abstract partial class ProxmoxGuestOsTemplate<T> : GuestOsTemplate<T, ProxmoxXmlConfigurationTemplate>
    where T : ProxmoxGuestOsConfiguration<T>, new()
    {
        /// <summary>
        /// Fragment owned by this template instance, created once in the constructor.
        /// </summary>
        protected readonly TemplateFragment InstallFragment;

        /// <summary>
        /// Appended to a storage name to form its inventory id, so a VM storage and an ISO storage
        /// with the same name, such as "local", get the distinct ids "local-VM" and "local-ISO".
        /// </summary>
        private const string VMStorageSuffix = "-VM";

        private const string ISOStorageSuffix = "-ISO";

        protected ProxmoxGuestOsTemplate()
        {
            InstallFragment = new TemplateFragment(this);
        }

        /// <summary>
        /// Registers every step group; each call binds its delegates under its own key prefix, so
        /// the order here does not decide the order in which the steps later run.
        /// </summary>
        public override void SetMethods()
        {
            SetQueryData();

            SetLoadXmlConfiguration();
            SetBuildWorkflow();
            SetDeploy();

            SetConfigureSsy();
            SetMiscellaneous();
        }

        protected virtual void SetQueryData()
        {
            SetQueryData("QueryData");
        }

        /// <summary>
        /// With the default prefix the keys become "QueryData^ConnectCluster",
        /// "QueryData^QueryClusterNodes", "QueryData^Query" and
        /// "QueryData^BuildDefaultConfiguration".
        /// </summary>
        protected virtual void SetQueryData(string actionKey)
        {
            SetConnectCluster(actionKey + "^ConnectCluster");
            SetQueryClusterNodes(actionKey + "^QueryClusterNodes");
            SetQuery(actionKey + "^Query");
            SetBuildDefaultConfiguration(actionKey + "^BuildDefaultConfiguration");
        }

        protected virtual void SetConnectCluster(string actionKey)
        {
            // Only proves that the cluster answers with the stored credential; the query result is
            // discarded, and any exception is logged and turned into a Failure whose details name
            // the host and carry the exception message.
            SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
            {
                var conn = Configuration.ClusterConnection;
                var action = new QueryProxmoxCluster() { ComputerName = conn.Host, Credential = conn.Credential };
                try
                {
                    action.Execute();
                    return OperationActionResult.Success;
                }
                catch(Exception exc)
                {
                    Log.Write(exc.ToString());
                    parent.Details.Text = string.Format(ProxmoxGuestOSResources.CannotAccessCluster, conn.Host) + " " + exc.Message;
                    return OperationActionResult.Failure;
                }
            });
        }

        protected virtual void SetQueryClusterNodes(string actionKey)
        {
            SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
            {
                var conn= Configuration.ClusterConnection;
                var action = new QueryProxmoxClusterNodes() { ComputerName = conn.Host, Credential = conn.Credential};
                var result = action.Execute();
                // Replaces Hypervisors with one host configuration per cluster node, sorted by
                // name without regard to case. Each node name serves as both Id and connection
                // host, and all nodes reuse the cluster credential. No try block guards this step,
                // so an exception from the query leaves the step to the caller.
                Configuration.Hypervisors = result.Nodes.OrderBy(n => n.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(n => new ProxmoxHostConfiguration()
                    {
                        Id = n.Name,
                        Connection = new StorableConnectionData() 
                        {
                            Host= n.Name,
                            Credential = conn.Credential
                        },
                        Status = n.Status
                    }).ToArray();
                return OperationActionResult.Success;
            });
        }

        protected virtual void SetQuery(string actionKey)
        {
            SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
            {
                // Items from all hosts are gathered first and turned into an Inventory only at the
                // end, so an exception on any host fails the step and leaves
                // Configuration.Inventory unchanged.
                var inventoryItems = new List<InventoryItem>();
                try
                {
                    foreach(var hostConfig in Configuration.Hypervisors.OfType<ProxmoxHostConfiguration>())
                    {
                        var conn= hostConfig.Connection;
                        var host = new ProxmoxHost(conn.Host);
                        // The host's Id replaces the node name set by the node query, and every
                        // child item below is created with this Id as its owner.
                        hostConfig.Id = host.Id;
                        inventoryItems.Add(host);
                        var info = new QueryProxmoxSettings { ComputerName = conn.Host, Credential = conn.Credential };
                        var infoResult = info.Execute();

                        // Only adapters that exist are listed. An adapter counts as bound when
                        // some bridge lists its name among its ports, and NetworkBridgeId takes
                        // the first such bridge's name, or an empty string when no bridge does. A
                        // non-empty address marks the adapter as preconfigured.
                        var physicalAdapters = infoResult.Adapters.Where(x => x.Exists).
                            Select(x => new ProxmoxPhysicalAdapter(hostConfig.Id, x.Name)
                            {
                                DeviceId = x.Name,
                                Name = x.Name,
                                SystemName = x.Name,
                                IsBound = infoResult.Bridges.Where(bridge => bridge.BridgePorts.Contains(x.Name)).FirstOrDefault() != null,
                                IsPreconfigured = string.IsNullOrEmpty(x.Address) ? false : true,
                                IsActive = x.Active,
                                NetworkBridgeId = infoResult.Bridges.Where(bridge => bridge.BridgePorts.Contains(x.Name)).FirstOrDefault()?.Name ?? string.Empty
                            }).ToArray();
                        inventoryItems.AddRange(physicalAdapters);

                        // Every bridge is listed, active or not, and marked read-only. A bridge
                        // counts as management only when address, netmask and gateway are all
                        // non-null; a bridge with an address but no gateway is not one.
                        var networkBridges = infoResult.Bridges.Select(
                            x => new NetworkBridge(hostConfig.Id, x.Name)
                            {
                                Name = x.Name,

                                Address = x.Address,
                                Netmask = x.Netmask,
                                Gateway = x.Gateway,
                                IsManagement = x.Address != null && x.Netmask != null && x.Gateway != null,

                                IsReadOnly = true,
                                IsActive = x.Active,
                                VlanAware = x.VlanAware,
                                BridgePorts = x.BridgePorts
                            }).ToArray();
                        inventoryItems.AddRange(networkBridges);

                        // Only storages that are both active and enabled are kept.
                        var vmDiskStorages = infoResult.VmDiskStorages.Where(x => x.Active && x.Enabled).
                            Select(x => new VMDiskStorageDrive(hostConfig.Id, x.Name + VMStorageSuffix) {
                                Name = x.Name, UsedSize = x.Used, AvailableSize = x.Available, TotalSize = x.Total
                            }).ToArray();
                        inventoryItems.AddRange(vmDiskStorages);
                        // The first kept storage becomes the host's target for VM disks; when none
                        // is kept, the previous target stays as it was.
                        if (vmDiskStorages.Count() > 0)
                        {
                            hostConfig.TargetVMStorageDevice = vmDiskStorages[0];
                        }

                        // Filtered and chosen in the same way as the VM storages, and the first
                        // one becomes the target for ISO uploads.
                        var isoDiskStorages = infoResult.IsoDiskStorages.Where(x => x.Active && x.Enabled).
                            Select(x => new ISODiskStorageDrive(hostConfig.Id, x.Name + ISOStorageSuffix)
                            {
                                Name = x.Name,
                                UsedSize = x.Used,
                                AvailableSize = x.Available,
                                TotalSize = x.Total
                            }).ToArray();
                        inventoryItems.AddRange(isoDiskStorages);
                        if (isoDiskStorages.Count() > 0)
                        {
                            hostConfig.TargetISOStorageDevice = isoDiskStorages[0];
                        }

                        // All available disks are listed without filtering, each keyed and named
                        // by its device path.
                        var disks = infoResult.AvailableDisks.
                            Select(x => new PhysicalDiskDrive(hostConfig.Id, x.DevPath)
                            {
                                Name = x.DevPath,
                                GptPartitioned = x.GptPartitioned,
                                Size = x.Size,
                                Id_Link = x.Id_Link
                            }
                            ).ToArray();
                        inventoryItems.AddRange(disks);

                        // VMs are keyed by their numeric VM id as a string, so two VMs with the
                        // same name still get different ids.
                        var vms = infoResult.VirtualMachines.
                            Select(x => new VirtualMachine(hostConfig.Id, x.VmId.ToString())
                            {
                                Name = x.Name,
                                VMId = x.VmId
                            }).ToArray();
                        inventoryItems.AddRange(vms);         
                    }

                    PrintInventoryData(inventoryItems);
                    // Runs on the full list from all hosts, before the Inventory is built from
                    // that list.
                    HandleInventoryDuplicates(inventoryItems);

                    Configuration.Inventory = new Inventory(inventoryItems.ToArray());
                }
                catch (Exception exc)
                {
                    Log.Write(exc.ToString());
                    parent.Details.Text = ProxmoxGuestOSResources.ProxmoxQueryInventoryFailed + " " + exc.Message;
                    return OperationActionResult.Failure;
                }

                return OperationActionResult.Success;
            });
        }

        protected virtual void SetBuildDefaultConfiguration(string actionKey)
        {
            SetMethod(actionKey, BuildDefaultConfigurationMethod);
        }

        protected virtual void SetBuildWorkflow()
        {
            SetBuildWorkflow("BuildWorkflow");
        }

        protected virtual void SetBuildWorkflow(string actionKey)
        {
            SetValidateConfiguration(actionKey + "^ValidateConfiguration");
            SetValidateHostCPUandRAM(actionKey + "^ValidateHostCPUandRAM");
            SetValidateIsoDiskSize(actionKey + "^ValidateIsoDiskSize");
            SetValidateHostDiskSize(actionKey + "^ValidateHostDiskSize");
            SetPingVmNames(actionKey + "^PingVmNames");
            SetNslookupVmNames(actionKey + "^NslookupVmNames");
            SetValidateDependentPackages(actionKey + "^ValidateDependentPackages");
            SetBuildNetworkConfiguration(actionKey + "^BuildNetworkConfiguration");
            SetCreateTasks(actionKey + "^CreateTasks");
            SetBuild(actionKey + "^Build");
        }

        protected virtual void SetValidateConfiguration(string actionKey)
        {
            SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
            {
                // Only results of Error severity fail the step, and warnings pass silently. Each
                // error is logged, and the messages are joined with ", " into the step details.
                var errorResults = Configuration.Validate()
                    .Where(x => x.Severity.Equals(ValidationResult.IssueSeverity.Error)).ToList();

                if (errorResults.Any())
                {
                    errorResults.ForEach(x => Log.LogError(x.Message));
                    parent.Details = string.Join(", ", errorResults.Select(x => x.Message));
                    return OperationActionResult.Failure;
                }

                return OperationActionResult.Success;
            });
        }

        protected virtual void SetValidateHostCPUandRAM(string actionKey)
        {
            SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
            {
                // Converts the configured megabytes to bytes in decimal, so 4096 MB becomes
                // 4,294,967,296 bytes, which is compared with each host's usable RAM.
                var requiredRam = Configuration.RamSizeMb * (decimal)1024 * (decimal)1024;
                // Every host must meet both limits. The first host that falls short ends the step,
                // and the details name that host.
                foreach (ProxmoxHostConfiguration hostConfig in Configuration.Hypervisors)
                {
                    // The host is addressed by its Name here, not by its connection host.
                    var cpuRamPrerequisite = new proxmoxCPUandRAMprerequisite()
                    {
                        ComputerName = hostConfig.Name
                    };
                    var result = cpuRamPrerequisite.Execute();
                    if (Configuration.CpuCount > result.ActualCpuCount)
                    {
                        parent.Details.Text = string.Format(ProxmoxGuestOSResources.VmConfigInsufficientCpu,
                            hostConfig.Name);
                        return OperationActionResult.Failure;
                    }

                    if (requiredRam > result.ActualUsableRamSize)
                    {
                        parent.Details.Text = string.Format(ProxmoxGuestOSResources.VmConfigInsufficientRam, hostConfig.Name);
                        return OperationActionResult.Failure;
                    }
                }

                return OperationActionResult.Success;
            });
        }

        protected virtual void SetValidateIsoDiskSize(string actionKey)
        {
            SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
            {
                var sysprepFile = new FileInfo(Configuration.SysprepIsoPath);
                // Sysprep ISO + 1GB
                var isoSize = (ulong)sysprepFile.Length + 1024L * 1024L * 1024L;

                foreach (ProxmoxHostConfiguration hostConfig in Configuration.Hypervisors)
                {
                    // Reads the target ISO storage that the inventory query chose, so that query
                    // has to have run first.
                    var diskName = hostConfig.TargetISOStorageDevice.Name;
                    var freeDiskSpace = new ProxmoxStoragesPrerequisite()
                    {
                        ComputerName = hostConfig.Name,
                        Disk = diskName,
                        StorageType = "iso"
                    };
                    var result = freeDiskSpace.Execute();
                    ulong freeSpace = (ulong)result.ActualFreeSpace;
                    if (isoSize > freeSpace)
                    {
                        parent.Details.Text = string.Format(ProxmoxGuestOSResources.VmConfigInsufficientIsoStorage,
                            freeSpace / (1024UL * 1024UL * 1024UL), diskName, hostConfig.Name);
                        return OperationActionResult.Failure;
                    }
                }

                return OperationActionResult.Success;
            });
        }


        protected virtual void SetValidateHostDiskSize(string actionKey)
        {
            SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
            {
                // Base template + padding
                var requiredSpaceBytes = Configuration.DiskMaxSizeBytes + (1024UL * 1024UL * 1024UL);

                // Checks each host's target VM storage, chosen by the inventory query, with
                // storage type "images". The first host that lacks space fails the step.
                foreach (ProxmoxHostConfiguration hostConfig in Configuration.Hypervisors)
                {
                    var diskName = hostConfig.TargetVMStorageDevice.Name;
                    var freeDiskSpace = new ProxmoxStoragesPrerequisite()
                    {
                        ComputerName = hostConfig.Name,
                        Disk = diskName,
                        StorageType = "images"
                    };
                    var result = freeDiskSpace.Execute();
                    ulong freeSpace = (ulong)result.ActualFreeSpace;
                    if (requiredSpaceBytes > freeSpace)
                    {
                        parent.Details.Text = string.Format(ProxmoxGuestOSResources.VmConfigInsufficientHostStorage,
                            freeSpace / (1024UL * 1024UL * 1024UL), diskName, hostConfig.Name);
                        return OperationActionResult.Failure;
                    }
                }

                return OperationActionResult.Success;
            });
        }

        protected virtual void SetPingVmNames(string actionKey)
        {
            SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
            {
                var successHostNames = new List<string>();

                // Pings each host's computer name. An answer means something already uses that
                // name, which makes it unfit for the new VM.
                foreach (ProxmoxHostConfiguration hostConfig in Configuration.Hypervisors)
                {
                    var action = new PingInstallAction()
                    {
                        HostNameOrAddress = hostConfig.ComputerName,
                        PingTimeout = 500
                    };

                    var result = action.Execute();

                    if (result.State == Common.Entity.ResultState.Success)
                    {
                        successHostNames.Add(hostConfig.ComputerName);
                    }
                }

                // Unlike the size checks, every host is pinged before failing, so the details list
                // all names that answered.
                if (successHostNames.Count > 0)
                {
                    parent.Details.Text = String.Format(Templates.GuestOs.GuestOsResources.HostConfigInvalidVmNamePing,
                            String.Join(", ", successHostNames));
                    return OperationActionResult.Failure;
                }
                return OperationActionResult.Success;
            });
        }

        /// <summary>
        /// Supplied by the concrete template and bound under the "BuildDefaultConfiguration" key of
        /// the query group. It shares the delegate signature of the other steps.
        /// </summary>
        protected abstract OperationActionResult BuildDefaultConfigurationMethod(OperationAction parent, ActionResultArguments e);

        /// <summary>
        /// Supplied by the concrete template. It shares the signature of the delegates passed to
        /// SetMethod.
        /// </summary>
        protected abstract OperationActionResult BuildNetworkConfigurationMethod(OperationAction parent, ActionResultArguments e);

        /// <summary>
        /// Supplied by the concrete template with the same delegate signature as the other steps.
        /// </summary>
        protected abstract OperationActionResult HvsanConnectMethod(OperationAction parent, ActionResultArguments e);
    }
}
