/*
 * Registers the delegates that a Hyper-V guest OS deployment runs, each under a hierarchical
 * action key built by appending "^Step" to its parent key. The query phase fills
 * Configuration.Hypervisors, from cluster nodes when the data source is a cluster. It then
 * resolves each host's identity and gathers per-host inventory (host, physical adapters, virtual
 * switches, disks and VMs) into Configuration.Inventory. The build phase registers validation,
 * network configuration, task creation and build steps. Derived classes supply default
 * configuration, network configuration and HVSAN connect logic through abstract methods, and steps
 * pass data to each other only through the shared Configuration object.
 */
using EvveVex.Integrations.Common.Management;
using EvveVex.Integrations.Common.Management.root.Microsoft.Windows.Storage;
using EvveVex.Integrations.Common.Management.root.MSCluster;
using EvveVex.Integrations.Common.Management.root.standardcimv2;
using EvveVex.Integrations.Common.Management.root.virtualization.v2;
using EvveVex.SmartDeployment.Actions.GuestOs;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate;
using EvveVex.SmartDeployment.Templates.Install;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public abstract partial class HypervGuestOsTemplate<T> : GuestOsTemplate<T, HypervXmlConfigurationTemplate> where T : HypervGuestOsConfiguration<T>, new()
    {
        public const string SmpNodesTag = "SMPNODES";
        /// <summary>
        /// Prefix removed from Hyper-V external port device IDs so they match the DeviceId keys of
        /// the host's network adapters; for example "Microsoft:X" becomes "X". Replace removes
        /// every occurrence, not only a leading one.
        /// </summary>
        protected const string MsPrefix = "Microsoft:";
        protected const int MaxEthernetPortsPerMachine = 8;
        protected const int MaxScsiControllersPerMachine = 4;
        protected const int MaxDiskDrivesPerScsiController = 64;
        /// <summary>
        /// Created in the constructor with this template as its owner, so it exists before
        /// SetMethods runs.
        /// </summary>
        protected readonly TemplateFragment InstallFragment;
        protected HypervGuestOsTemplate()
        {
            InstallFragment = new TemplateFragment(this);
        }
        /// <summary>
        /// Registers query, XML-load, build-workflow, deploy and HVSAN-configuration delegates
        /// under their root keys.
        /// </summary>
        public override void SetMethods()
        {
            SetQueryData();
            SetLoadXmlConfiguration();
            SetBuildWorkflow();
            SetDeploy();
            SetConfigureHvsan();
        }
        protected virtual void SetQueryData()
        {
            SetQueryData("QueryData");
        }
        /// <summary>
        /// Child keys extend the given key, so the default root yields keys such as
        /// "QueryData^Connect" and "QueryData^QueryDataSource^Cluster^ConnectCluster".
        /// </summary>
        protected virtual void SetQueryData(string actionKey)
        {
            SetQueryDataSource(actionKey + "^QueryDataSource");
            SetConnect(actionKey + "^Connect");
            SetQuery(actionKey + "^Query");
            SetBuildDefaultConfiguration(actionKey + "^BuildDefaultConfiguration");
        }
        protected virtual void SetQueryDataSource(string actionKey)
        {
            SetClusterMethods(actionKey + "^Cluster");
        }
        protected virtual void SetClusterMethods(string actionKey)
        {
            SetConnectCluster(actionKey + "^ConnectCluster");
            SetQueryClusterNodes(actionKey + "^QueryClusterNodes");
        }
        /// <summary>
        /// Checks only that the cluster answers; the QueryCluster result is discarded. Non-cluster
        /// data sources skip the step.
        /// </summary>
        protected virtual void SetConnectCluster(string actionKey)
        {
            SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
            {
                if (Configuration.DataSourceType != HypervGuestOsConfigurationDataSourceType.Cluster)
                    return OperationActionResult.Skipped;

                var conn = Configuration.ClusterConnection;
                var action = new QueryCluster
                {
                    ComputerName = conn.Host,
                    Credential = conn.Credential
                };
                try
                {
                    action.Execute();
                    return OperationActionResult.Ok;
                }
                catch (Exception ex)
                {
                    // The full exception goes to the log, while the user sees the resource message
                    // with the host name plus only ex.Message.
                    Log.Write(ex.ToString());
                    parent.Details.Text = String.Format(GuestOsResources.CannotAccessCluster, conn.Host) + " " + ex.Message;
                    return OperationActionResult.Error;
                }
            });
        }
        /// <summary>
        /// Replaces Configuration.Hypervisors wholesale with one HypervHostConfiguration per
        /// cluster node, using the node name as host and reusing the cluster credential. There is
        /// no try/catch, so a failure propagates out of the delegate.
        /// </summary>
        protected virtual void SetQueryClusterNodes(string actionKey)
        {
            SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
            {
                if (Configuration.DataSourceType != HypervGuestOsConfigurationDataSourceType.Cluster)
                    return OperationActionResult.Skipped;

                var conn = Configuration.ClusterConnection;
                var action = new QueryClusterNodes
                {
                    ComputerName = conn.Host,
                    Credential = conn.Credential
                };
                var res = action.Execute();
                Configuration.Hypervisors = res.Nodes
                    .Select<MSCluster_Node, HypervisorConfiguration>(n => new HypervHostConfiguration { Connection = new StorableConnectionData { Host = n.Name, Credential = conn.Credential } })
                    .ToArray();
                return OperationActionResult.Ok;
            });
        }
        protected virtual void SetConnect(string actionKey)
        {
            SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
            {
                // Only HypervHostConfiguration entries are contacted. Each one's Id becomes the
                // host's fully qualified name, which the duplicate check below compares. The first
                // unreachable host ends the step with Error, leaving later hosts untouched.
                foreach (var h in Configuration.Hypervisors.OfType<HypervHostConfiguration>())
                {
                    var conn = h.Connection;
                    var action = new QueryHypervHost
                    {
                        ComputerName = conn.Host,
                        Credential = conn.Credential
                    };
                    try
                    {
                        var res = action.Execute();
                        h.Id = res.FullyQualifiedName;
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.ToString());
                        parent.Details.Text = String.Format(GuestOsResources.CannotAccessHypervHost, conn.Host) + " " + ex.Message;
                        return OperationActionResult.Error;
                    }
                }
                // Counts every hypervisor entry against its distinct Ids, compared
                // case-insensitively. For example, hosts "hv1.example" and "HV1.EXAMPLE" give 2
                // versus 1, so the same machine listed twice, perhaps under different names, fails
                // with Error.
                if (Configuration.Hypervisors.Length != Configuration.Hypervisors.Select(h => h.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count())
                {
                    // Assigns Details itself, unlike the error paths that set Details.Text.
                    parent.Details = GuestOsResources.DuplicateHypervisors;
                    return OperationActionResult.Error;
                }
                return OperationActionResult.Ok;
            });
        }
        /// <summary>
        /// Builds the whole inventory in memory and assigns Configuration.Inventory only after
        /// every host succeeds. Any exception aborts the step with Error and leaves the previous
        /// inventory in place.
        /// </summary>
        protected virtual void SetQuery(string actionKey)
        {
            SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
            {
                var items = new List<InventoryItem>();

                try
                {
                    // Declared outside the host loop, so adapter IDs collected for one cluster
                    // node also mark same-ID adapters on later nodes as cluster adapters.
                    var clusterAdapters = new List<string>();
                    foreach (var h in Configuration.Hypervisors.OfType<HypervHostConfiguration>())
                    {
                        var conn = h.Connection;
                        var siAction = new GetSystemInfoInstallAction
                        {
                            ComputerName = conn.Host,
                            Credential = conn.Credential
                        };
                        var siRes = siAction.Execute();
                        var host = new HypervHost(siRes.FullyQualifiedName)
                        {
                            SystemDrive = siRes.SystemDrive,
                            Version = siRes.Version,
                            IscsiInitiatorName = siRes.IscsiNodeName
                        };
                        // Overwrites the Id set by the Connect step with the name reported by
                        // system info, keeping configuration and inventory keys aligned.
                        h.Id = host.Id;
                        items.Add(host);

                        if (Configuration.DataSourceType == HypervGuestOsConfigurationDataSourceType.Cluster)
                            AddClusterAdapters(conn, clusterAdapters);

                        var naAction = new QueryNetworkAdapters
                        {
                            ComputerName = conn.Host,
                            Credential = conn.Credential
                        };
                        var naRes = naAction.Execute();
                        // ToDictionary throws on a repeated DeviceId, which the outer catch turns
                        // into a failed query.
                        var adapters = naRes.Adapters.ToDictionary(a => a.DeviceId);
                        var adaptersNetIpConfiguration = naRes.AdaptersNetIpConfiguration.ToDictionary(a => a.Adapter.DeviceId);

                        var invAction = new QueryHypervInventory
                        {
                            ComputerName = conn.Host,
                            Credential = conn.Credential
                        };
                        var invRes = invAction.Execute();
                        host.DefaultExternalDataRoot = invRes.VirtualSystemServiceSettingData.DefaultExternalDataRoot;
                        host.DefaultVirtualHardDiskPath = invRes.VirtualSystemServiceSettingData.DefaultVirtualHardDiskPath;

                        var switchPorts = invRes.SwitchPorts.ToArray();
                        var switchSettings = invRes.SwitchSettings.ToArray();

                        // Keeps only external ports whose stripped ID belongs to a known adapter
                        // whose operational status is Up. Ports of disconnected or unknown
                        // adapters never reach the inventory.
                        Func<Msvm_ExternalEthernetPort, bool> portFilter = p =>
                        {
                            var id = p.DeviceId.Replace(MsPrefix, "");
                            return adapters.ContainsKey(id) && adapters[id].InterfaceOperationalStatus == InterfaceOperationalStatus.Up;
                        };
                        var pAdapters = invRes.ExternalPorts
                            .Where(p => portFilter(p))
                            .Select((p) =>
                            {
                                var id = p.DeviceId.Replace(MsPrefix, "");
                                var adapter = adapters[id];
                                // The indexer requires an IP configuration entry for every adapter
                                // passing the filter; a missing one throws and fails the whole
                                // query.
                                var adaptersIp = adaptersNetIpConfiguration[id];
                                var pAdapter = new PhysicalAdapter(host.Id, p.DeviceId)
                                {
                                    DeviceId = id,
                                    MacAddress = p.PermanentAddress,
                                    Name = adapter.Name + " [" + p.ElementName + "]",
                                    SystemName = adapter.Name,
                                    IsBound = p.IsBound,
                                    IpAddressesV4 = adaptersIp.IpAddresses?
                                        .Where(a => a.IsIpv4 && a.IpAddress != null)
                                        .Select(a => a.IpAddress)
                                        .ToArray(),
                                    IsPreconfigured = adaptersIp.Ipv4Interface?.Dhcp == false,
                                    IsClusterRole = clusterAdapters.Contains(id)
                                };
                                if (p.IsBound)
                                {
                                    // switchPorts pairs each switch with a port. The match uses
                                    // reference identity against the port object from
                                    // ExternalPorts, and the first matching switch's Name becomes
                                    // VirtualSwitchId. An unbound or unmatched port keeps the
                                    // default.
                                    var sw = switchPorts.Where(t => object.ReferenceEquals(t.Item2, p)).Select(t => t.Item1).FirstOrDefault();
                                    if (sw != null)
                                        pAdapter.VirtualSwitchId = sw.Name;
                                }

                                return pAdapter;
                            })
                            .ToArray();
                        items.AddRange(pAdapters);

                        var switches = invRes.VirtualSwitches.Select(s =>
                        {
                            // Finds the settings paired with this switch by reference identity.
                            // First() throws when a switch has no settings entry.
                            var ss = switchSettings.Where(t => object.ReferenceEquals(t.Item1, s)).Select(t => t.Item2).First();
                            return new VirtualSwitch(host.Id, s.Name)
                            {
                                Name = s.ElementName,
                                BandwidthReservationMode = ss.BandwidthReservationMode
                            };
                        })
                        .ToArray();
                        items.AddRange(switches);

                        var diskDrives = invRes.AllAvailableStorage.Select(d => new PhysicalDiskDrive(host.Id, d.ObjectId)
                        {
                            Name = d.Location ?? ""
                        })
                        .ToArray();
                        items.AddRange(diskDrives);

                        var vms = invRes.VirtualMachines.Select(vm => new VirtualMachine(host.Id, vm.Name)
                        {
                            Name = vm.ElementName
                        })
                        .ToArray();
                        items.AddRange(vms);
                    }
                    // Printing happens before duplicate handling, so the log shows the raw
                    // collected items.
                    PrintInventoryData(items);
                    HandleInventoryDuplicates(items);
                    Configuration.Inventory = new Inventory(items.ToArray());
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                    parent.Details.Text = GuestOsResources.QueryInventoryFailed + " " + ex.Message;
                    return OperationActionResult.Error;
                }
                return OperationActionResult.Ok;
            });
        }
        /// <summary>
        /// Derived classes decide how the default configuration is built from the queried
        /// inventory. It is registered as the last QueryData step.
        /// </summary>
        protected abstract OperationActionResult BuildDefaultConfigurationMethod(OperationAction parent, ActionResultArguments e);
        protected virtual void SetBuildDefaultConfiguration(string actionKey)
        {
            SetMethod(actionKey, BuildDefaultConfigurationMethod);
        }
        protected virtual void SetBuildWorkflow()
        {
            SetBuildWorkflow("BuildWorkflow");
        }
        /// <summary>
        /// Registers the validation and build steps under child keys of the given key. These cover
        /// configuration, local deployment, host CPU, RAM and disk, installers, VM name ping and
        /// DNS lookup, and pending reboots, followed by network configuration, task creation and
        /// the build.
        /// </summary>
        protected virtual void SetBuildWorkflow(string actionKey)
        {
            SetValidateConfiguration(actionKey + "^ValidateConfiguration");
            SetValidateLocalDeployment(actionKey + "^ValidateLocalDeployment");
            SetValidateHostCpuCount(actionKey + "^ValidateHostCpuCount");
            SetValidateHostRamSize(actionKey + "^ValidateHostRamSize");
            SetValidateHostDiskSize(actionKey + "^ValidateHostDiskSize");
            SetValidateSmpInstaller(actionKey + "^ValidateSmpInstaller");
            SetValidateWikInstaller(actionKey + "^ValidateWikInstaller");
            SetPingVmNames(actionKey + "^PingVmNames");
            SetNslookupVmNames(actionKey + "^NslookupVmNames");
            SetValidatePendingReboots(actionKey + "^ValidatePendingReboots");
            SetBuildNetworkConfiguration(actionKey + "^BuildNetworkConfiguration");
            SetCreateTasks(actionKey + "^CreateTasks");
            SetBuild(actionKey + "^Build");
        }
        protected virtual void SetValidateConfiguration(string actionKey)
        {
            SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
            {
                // Validation failures surface only as exceptions from Validate. When it returns
                // normally, the step reports Ok.
                Configuration.Validate();
                return OperationActionResult.Ok;
            });
        }
        /// <summary>
        /// Derived classes supply the network-configuration step registered under BuildWorkflow,
        /// and the HVSAN connect logic.
        /// </summary>
        protected abstract OperationActionResult BuildNetworkConfigurationMethod(OperationAction parent, ActionResultArguments e);
        protected abstract OperationActionResult HvsanConnectMethod(OperationAction parent, ActionResultArguments e);
    }
}
