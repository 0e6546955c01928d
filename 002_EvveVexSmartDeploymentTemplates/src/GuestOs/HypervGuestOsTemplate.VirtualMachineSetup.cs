/*
 * Binds Hyper-V deployment steps to action keys through SetMethod, so each step runs as a handler
 * that returns Succeeded, Skipped or Failed. Most handlers take the host task of the action's
 * parent and call one management action, either on the Hyper-V host through HostConnection or
 * inside the guest through VirtualMachineConnection. The steps pass data to each other through
 * shared configuration objects. Adding a port stores InventoryId, which connecting and the
 * resource query use. Connecting stores ConnectionId, which the bandwidth step uses. The resource
 * query stores MacAddress, which the guest adapter query matches on to set DeviceId. So these
 * steps must run in that order.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using EvveVex.Integrations.Common.Management;
using EvveVex.Integrations.Common.Management.root.standardcimv2;
using EvveVex.Integrations.Common.Management.root.virtualization.v2;
using EvveVex.SmartDeployment.Actions.GuestOs;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Common;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public abstract partial class HypervGuestOsTemplate<T> : GuestOsTemplate<T, HypervXmlConfigurationTemplate>
        where T : HypervGuestOsConfiguration<T>, new()
    {
        /// <summary>
        /// Registers the storage step under actionKey. It passes the task's SCSI controller list to
        /// AssignHypervStorage for this virtual machine.
        /// </summary>
        protected virtual void SetAddStoragePhysicalDisks(string actionKey)
        {
            SetMethod(
                actionKey,
                (parent, e) =>
                {
                    // This check comes before the task cast, so when pooling is off the handler
                    // makes no host call at all.
                    if (!Configuration.AutoCreatePool)
                        return OperationActionResult.Skipped;

                    // The cast throws if the parent's host task is not a HypervDeploymentTask. The
                    // handler needs that type for HostConnection, VirtualMachineId and the
                    // controller list.
                    var task = (HypervDeploymentTask) GetActionHostTask(parent);
                    var deviceConnection = task.HostConnection;

                    new AssignHypervStorage
                    {
                        ComputerName = deviceConnection.Host,
                        Credential = deviceConnection.Credential,
                        VirtualMachineId = task.VirtualMachineId,
                        ScsiControllers = task.StorageScsiControllers
                    }.Execute();

                    return OperationActionResult.Succeeded;
                });
        }


        /// <summary>
        /// Adds a network adapter named after the configured port to the virtual machine. It keeps
        /// the id the host returns so later port steps can address the adapter.
        /// </summary>
        protected virtual void SetAddEthernetPort(string actionKey)
        {
            SetMethod(
                actionKey,
                (parent, e) =>
                {
                    var task = (HypervDeploymentTask) GetActionHostTask(parent);
                    var port = GetActionPort(task.HypervisorId, parent);
                    var deviceConnection = task.HostConnection;

                    var result = new AddHypervEthernetPort
                    {
                        ComputerName = deviceConnection.Host,
                        Credential = deviceConnection.Credential,
                        VirtualMachineId = task.VirtualMachineId,
                        DisplayName = port.Name
                    }.Execute();

                    // The id is written back into the shared port configuration, which is how the
                    // connect, resource query and bandwidth steps find this adapter.
                    port.InventoryId = result.PortId;
                    return OperationActionResult.Succeeded;
                });
        }


        /// <summary>
        /// Connects the port added by SetAddEthernetPort to its virtual switch, using the switch's
        /// InventoryId on the host.
        /// </summary>
        protected virtual void SetConnectEthernetPort(string actionKey)
        {
            SetMethod(
                actionKey,
                (parent, e) =>
                {
                    var task = (HypervDeploymentTask) GetActionHostTask(parent);
                    var port = GetActionPort(task.HypervisorId, parent);
                    var deviceConnection = task.HostConnection;
                    // First throws if no switch matches both this hypervisor and the port's
                    // VirtualSwitchId, so every port must name a switch configured for the same
                    // hypervisor.
                    var vSwitch = Configuration.VirtualSwitches.First(
                        s => s.HypervisorId.Equals(task.HypervisorId) && s.Id.Equals(port.VirtualSwitchId));

                    var result = new ConnectHypervEthernetPort
                    {
                        ComputerName = deviceConnection.Host,
                        Credential = deviceConnection.Credential,
                        VirtualMachineId = task.VirtualMachineId,
                        PortId = port.InventoryId,
                        VirtualSwitchId = vSwitch.InventoryId
                    }.Execute();

                    // The connection id is stored for SetEthernetPortBandwidthWeight, which
                    // addresses the port by connection rather than by port id.
                    port.ConnectionId = result.ConnectionId;
                    return OperationActionResult.Succeeded;
                });
        }


        /// <summary>
        /// Sets a minimum bandwidth weight on either a virtual machine port or a host adapter,
        /// whichever the action refers to.
        /// </summary>
        protected virtual void SetEthernetPortBandwidthWeight(string actionKey)
        {
            SetMethod(
                actionKey,
                (parent, e) =>
                {
                    var task = (HypervDeploymentTask) GetActionHostTask(parent);
                    VirtualPortConfiguration virtualPort;

                    // If the action carries an object id under PortsTag, it is treated as a VM
                    // port. Otherwise it is resolved as a host adapter.
                    if (!string.IsNullOrWhiteSpace(GetActionObjectId(parent, PortsTag)))
                        virtualPort = GetActionPort(task.HypervisorId, parent);
                    else
                        virtualPort = GetActionHostAdapter(task.HypervisorId, parent);

                    var deviceConnection = task.HostConnection;
                    var vSwitch = Configuration.VirtualSwitches.First(
                        s => s.HypervisorId.Equals(task.HypervisorId) && s.Id.Equals(virtualPort.VirtualSwitchId));

                    // The step is skipped unless the weight is positive and the switch reserves
                    // bandwidth by weight. For example, weight 50 on a Weight-mode switch
                    // proceeds, while weight 0, or weight 50 on a switch in another mode, is
                    // skipped.
                    if (virtualPort.BandwidthWeight <= 0 || vSwitch.BandwidthReservationMode != BandwidthReservationMode.Weight)
                        return OperationActionResult.Skipped;

                    // This relies on ConnectionId having been set when the port was connected. The
                    // weight is applied as the port's minimum.
                    new AddHypervBandwidthPortFeature
                    {
                        ComputerName = deviceConnection.Host,
                        Credential = deviceConnection.Credential,

                        ConnectionId = virtualPort.ConnectionId,
                        MinimumBandwidthWeight = virtualPort.BandwidthWeight
                    }.Execute();

                    return OperationActionResult.Succeeded;
                });
        }


        /// <summary>
        /// Starts the virtual machine on its Hyper-V host.
        /// </summary>
        protected virtual void SetStartVirtualMachine(string actionKey)
        {
            SetMethod(
                actionKey,
                (parent, e) =>
                {
                    var task = (HypervDeploymentTask) GetActionHostTask(parent);
                    var deviceConnection = task.HostConnection;

                    new StartHypervVirtualMachine
                    {
                        ComputerName = deviceConnection.Host,
                        Credential = deviceConnection.Credential,
                        VirtualMachineId = task.VirtualMachineId
                    }.Execute();

                    return OperationActionResult.Succeeded;
                });
        }


        /// <summary>
        /// Reads the MAC address of every VM port on this hypervisor in one host query and stores
        /// each one on its port configuration.
        /// </summary>
        protected virtual void SetQueryEthernetPortResources(string actionKey)
        {
            SetMethod(
                actionKey,
                (parent, e) =>
                {
                    var task = (HypervDeploymentTask) GetActionHostTask(parent);
                    var deviceConnection = task.HostConnection;
                    // Only VirtualMachinePortConfiguration entries for this task's hypervisor are
                    // included, so host adapters and other hypervisors' ports are left out.
                    var ports = Configuration.VirtualPorts.OfType<VirtualMachinePortConfiguration>()
                                             .Where(a => a.HypervisorId.Equals(task.HypervisorId)).ToArray();

                    var result = new QueryHypervVirtualMachineResources
                    {
                        ComputerName = deviceConnection.Host,
                        Credential = deviceConnection.Credential,
                        VirtualMachineId = task.VirtualMachineId,
                        Resources = ports.Select(b => b.InventoryId).ToArray()
                    }.Execute();

                    var resources = result.Resources.ToArray();

                    foreach (var adapter in ports)
                    {
                        // First throws if the host returns no resource whose InstanceId equals a
                        // port's InventoryId, so every port must already have been added.
                        var resource = resources.First(r => r.InstanceId.Equals(adapter.InventoryId));
                        adapter.MacAddress = resource.Address;
                    }

                    return OperationActionResult.Succeeded;
                });
        }


        /// <summary>
        /// Turns off the virtual machine on its Hyper-V host.
        /// </summary>
        protected virtual void SetTurnOffVirtualMachine(string actionKey)
        {
            SetMethod(
                actionKey,
                (parent, e) =>
                {
                    var task = (HypervDeploymentTask) GetActionHostTask(parent);
                    var deviceConnection = task.HostConnection;

                    new TurnOffHypervVirtualMachine
                    {
                        ComputerName = deviceConnection.Host,
                        Credential = deviceConnection.Credential,
                        VirtualMachineId = task.VirtualMachineId
                    }.Execute();

                    return OperationActionResult.Succeeded;
                });
        }


        /// <summary>
        /// Runs the host action that sets static MAC addresses for this virtual machine's Ethernet
        /// ports.
        /// </summary>
        protected virtual void SetConfigureStaticMacAddresses(string actionKey)
        {
            SetMethod(
                actionKey,
                (parent, e) =>
                {
                    var task = (HypervDeploymentTask) GetActionHostTask(parent);
                    var deviceConnection = task.HostConnection;

                    new SetHyperVEthernetPortStaticMacAddresses
                    {
                        ComputerName = deviceConnection.Host,
                        Credential = deviceConnection.Credential,
                        VirtualMachineId = task.VirtualMachineId
                    }.Execute();

                    return OperationActionResult.Succeeded;
                });
        }

        /// <summary>
        /// Waits for the guest to answer ping, trying every 20 seconds for up to 45 minutes, which
        /// is roughly 135 attempts.
        /// </summary>
        protected virtual void SetWaitOsDeployment(string actionKey)
        {
            SetMethod(
                actionKey,
                (parent, e) =>
                {
                    var task = (HypervDeploymentTask) GetActionHostTask(parent);
                    // Both First calls throw if the management port or its network is missing from
                    // the configuration.
                    var mgmtPort = Configuration.VirtualPorts.First(p => p.HypervisorId.Equals(task.HypervisorId) && p.Id.Equals(task.ManagementPortId));
                    var mgmtNetwork = Configuration.Networks.First(n => n.Name.Equals(mgmtPort.NetworkName));
                    var connection = task.VirtualMachineConnection;
                    var ping = new Ping();
                    var timer = Stopwatch.StartNew();

                    do
                    {
                        try
                        {
                            // Exceptions from Send are swallowed, so an unresolvable or
                            // unreachable address just counts as one more failed attempt.
                            var reply = ping.Send(connection.Host);

                            if (reply != null && reply.Status == IPStatus.Success)
                                return OperationActionResult.Succeeded;
                        }
                        catch (Exception)
                        {
                        }

                        // After 30 minutes without a reply, and only for a DHCP management network
                        // with no known address, the handler asks the host for the guest's address
                        // on the management port. The ping target then switches to that address.
                        if (timer.Elapsed > TimeSpan.FromMinutes(30) && mgmtNetwork.UseDhcp && mgmtPort.IpAddress == null)
                        {
                            // If the lookup returns null, IpAddress stays null, so the lookup is
                            // retried on each later pass until the 45-minute limit.
                            mgmtPort.IpAddress = FindGuestIpAddress(task.HostConnection, task.VirtualMachineId, mgmtPort.InventoryId);

                            if (mgmtPort.IpAddress != null)
                                connection.Host = mgmtPort.IpAddress.ToString();
                        }

                        Thread.Sleep(TimeSpan.FromSeconds(20));
                    } while (timer.Elapsed < TimeSpan.FromMinutes(45));

                    // This is reached only when no ping succeeded within 45 minutes.
                    return OperationActionResult.Failed;
                });
        }


        /// <summary>
        /// Probes the guest by running GetSystemInfoInstallAction against the VM connection and
        /// records the outcome on that connection.
        /// </summary>
        protected virtual void SetConnectVirtualMachine(string actionKey)
        {
            SetMethod(
                actionKey,
                (parent, e) =>
                {
                    var deviceConnection = GetActionHostTask(parent).VirtualMachineConnection;
                    // The flag is reset first, so a failed attempt leaves Succeeded false even if
                    // an earlier attempt had set it.
                    deviceConnection.Succeeded = false;

                    var task = new GetSystemInfoInstallAction
                    {
                        ComputerName = deviceConnection.Host,
                        Credential = deviceConnection.Credential
                    };

                    try
                    {
                        task.Execute();
                        deviceConnection.Succeeded = true;
                        Log.Write("Connected to host: {0}".FormatWith(deviceConnection.Host));
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.ToString());
                        // The exception message is copied to the action's Details so the failure
                        // reason is shown with the step. The full exception is only logged.
                        parent.Details = ex.Message ?? string.Empty;
                        return OperationActionResult.Failed;
                    }

                    return OperationActionResult.Succeeded;
                });
        }


        /// <summary>
        /// Sets the guest's time zone to Configuration.TimeZoneId over the VM connection.
        /// </summary>
        protected virtual void SetVmCurrentTimeZone(string actionKey)
        {
            SetMethod(
                actionKey,
                (parent, e) =>
                {
                    var deviceConnection = GetActionHostTask(parent).VirtualMachineConnection;

                    new SetCurrentTimeZone
                    {
                        ComputerName = deviceConnection.Host,
                        Credential = deviceConnection.Credential,
                        TimeZoneId = Configuration.TimeZoneId
                    }.Execute();

                    return OperationActionResult.Succeeded;
                });
        }


        /// <summary>
        /// Maps each VM port configuration to the guest adapter with the same MAC address and
        /// stores that adapter's DeviceId.
        /// </summary>
        protected virtual void SetQueryVirtualAdapters(string actionKey)
        {
            SetMethod(
                actionKey,
                (parent, e) =>
                {
                    var task = GetActionHostTask(parent);
                    var deviceConnection = task.VirtualMachineConnection;
                    var adapters = Configuration.VirtualPorts.OfType<VirtualMachinePortConfiguration>()
                                                .Where(a => a.HypervisorId.Equals(task.HypervisorId)).ToArray();

                    var result = new QueryNetworkAdapters
                    {
                        ComputerName = deviceConnection.Host,
                        Credential = deviceConnection.Credential
                    }.Execute();

                    var adapterList = result.Adapters.ToArray();

                    foreach (var adapter in adapters)
                    {
                        var macAddress = adapter.MacAddress;
                        // This relies on SetQueryEthernetPortResources having filled MacAddress.
                        // First throws if no guest adapter reports that address, and a null
                        // MacAddress throws as well.
                        var netAdapter = adapterList.First(a => macAddress.Equals(a.MacAddress));
                        adapter.DeviceId = netAdapter.DeviceId;
                    }

                    return OperationActionResult.Succeeded;
                });
        }


        /// <summary>
        /// Runs a port configuration script in the guest for one adapter, identified by name, and
        /// skips adapters on the management network.
        /// </summary>
        protected virtual void SetRunPortConfigurationScript(string actionKey)
        {
            SetMethod(
                actionKey,
                (parent, e) =>
                {
                    var task = GetActionHostTask(parent);
                    var adapter = GetActionAdapter(task.HypervisorId, parent);
                    var network = Configuration.Networks.First(n => n.Name.Equals(adapter.NetworkName));

                    // Management adapters are left alone, which keeps the connection used to reach
                    // the guest unchanged.
                    if (network.NetworkType == NetworkType.Management)
                        return OperationActionResult.Skipped;

                    var deviceConnection = task.VirtualMachineConnection;

                    new RunPortConfigurationScriptInstallAction
                    {
                        ComputerName = deviceConnection.Host,
                        Credential = deviceConnection.Credential,
                        __IdentifyByName = true,
                        AdapterName = adapter.Name,
                        Embedded = false,
                        OutputFile = System.IO.Path.Combine(Configuration.LogFolder, deviceConnection.Host + "_Set-iSCSIPortSettingsLog.txt")
                    }.Execute();

                    return OperationActionResult.Succeeded;
                });
        }
    }
}
