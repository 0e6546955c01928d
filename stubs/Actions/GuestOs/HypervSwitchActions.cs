// Stand-in: the actions library's Hyper-V network actions (virtual switches, host adapters on
// them, connections of virtual machine ports, bandwidth weights), made on the in-memory estate.
// A failure throws, as the host's management job fails.
using System;
using System.Linq;
using EvveVex.Integrations.Common.Management;
using EvveVex.Integrations.Common.Management.root.standardcimv2;
using EvveVex.Integrations.Common.Management.root.virtualization.v2;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.GuestOs
{
    /// <summary>The switch created.</summary>
    public class CreateHypervVirtualSwitchResult : RemoteActionResult
    {
        /// <summary>The switch's id.</summary>
        public string VirtualSwitchId { get; set; }
    }

    /// <summary>
    /// Creates the external virtual switch <see cref="DisplayName"/> bound to the physical adapter
    /// of <see cref="ExternalPortId"/> ("Microsoft:" and its device id), sharing its bandwidth as
    /// <see cref="BandwidthReservationMode"/> says; throws when the host has no such adapter or a
    /// switch is bound to it already.
    /// </summary>
    public class CreateHypervVirtualSwitch : RemoteAction<CreateHypervVirtualSwitchResult>
    {
        public string DisplayName { get; set; }

        public string ExternalPortId { get; set; }

        public BandwidthReservationMode BandwidthReservationMode { get; set; }

        public override CreateHypervVirtualSwitchResult Execute()
        {
            var machine = HypervRules.Host(Connect());
            lock (machine.Sync)
            {
                var deviceId = (ExternalPortId ?? string.Empty).Replace("Microsoft:", "");
                var adapter = HypervRules.PhysicalAdapters(machine).FirstOrDefault(a => deviceId.Equals(a.DeviceId, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException($"The external port '{ExternalPortId}' was not found on {machine.Name}.");
                if (machine.Hyperv.Switches.SelectMany(s => s.Ports).Any(p => p.Kind == EstateSwitchPortKind.External && adapter.DeviceId.Equals(p.AdapterDeviceId, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException($"The adapter '{adapter.Name}' of {machine.Name} is bound to a virtual switch already.");
                var virtualSwitch = new EstateVirtualSwitch { Name = DisplayName, BandwidthReservationMode = BandwidthReservationMode };
                virtualSwitch.Ports.Add(new EstateSwitchPort { Name = adapter.Description ?? adapter.Name, Kind = EstateSwitchPortKind.External, AdapterDeviceId = adapter.DeviceId });
                machine.Hyperv.Switches.Add(virtualSwitch);
                return new CreateHypervVirtualSwitchResult { State = ResultState.Success, VirtualSwitchId = virtualSwitch.Id };
            }
        }
    }

    /// <summary>The host adapter created and its connection.</summary>
    public class CreateHypervVirtualHostPortResult : RemoteActionResult
    {
        /// <summary>The connection of the adapter to the switch.</summary>
        public Msvm_EthernetPortAllocationSettingData Port { get; set; }

        /// <summary>The new adapter as the host shows it.</summary>
        public MSFT_NetAdapter Adapter { get; set; }
    }

    /// <summary>
    /// Gives the host a network adapter "vEthernet (<see cref="DisplayName"/>)" on the switch
    /// <see cref="VirtualSwitchId"/>, with an address of the host's pool and DHCP; throws when the
    /// host has no such switch.
    /// </summary>
    public class CreateHypervVirtualHostPort : RemoteAction<CreateHypervVirtualHostPortResult>
    {
        public string VirtualSwitchId { get; set; }

        public string DisplayName { get; set; }

        public override CreateHypervVirtualHostPortResult Execute()
        {
            var machine = HypervRules.Host(Connect());
            lock (machine.Sync)
            {
                var virtualSwitch = HypervRules.FindSwitch(machine, VirtualSwitchId);
                var macAddress = HypervRules.NextMacAddress(machine);
                var adapter = new EstateNetworkAdapter
                {
                    Name = "vEthernet (" + DisplayName + ")",
                    Description = "Hyper-V Virtual Ethernet Adapter",
                    DeviceId = "{" + HypervRules.NewGuid() + "}",
                    MacAddress = string.Join("-", Enumerable.Range(0, 6).Select(i => macAddress.Substring(i * 2, 2))),
                    DhcpEnabled = true
                };
                var port = new EstateSwitchPort { Name = DisplayName, Kind = EstateSwitchPortKind.Host, AdapterDeviceId = adapter.DeviceId };
                port.ConnectionId = "Microsoft:" + virtualSwitch.Id + "\\" + port.Id;
                virtualSwitch.Ports.Add(port);
                machine.NetworkAdapters.Add(adapter);
                return new CreateHypervVirtualHostPortResult
                {
                    State = ResultState.Success,
                    Port = new Msvm_EthernetPortAllocationSettingData { InstanceId = port.ConnectionId, ElementName = port.Name },
                    Adapter = MSFT_NetAdapter.From(adapter)
                };
            }
        }
    }

    /// <summary>The connection made.</summary>
    public class ConnectHypervEthernetPortResult : RemoteActionResult
    {
        /// <summary>The id of the connection (its port allocation setting data).</summary>
        public string ConnectionId { get; set; }
    }

    /// <summary>
    /// Connects the port <see cref="PortId"/> of the virtual machine <see cref="VirtualMachineId"/>
    /// to a new port of the switch <see cref="VirtualSwitchId"/>, leaving the switch it was on;
    /// throws when the host has no such machine, port or switch.
    /// </summary>
    public class ConnectHypervEthernetPort : RemoteAction<ConnectHypervEthernetPortResult>
    {
        public string VirtualMachineId { get; set; }

        public string PortId { get; set; }

        public string VirtualSwitchId { get; set; }

        public override ConnectHypervEthernetPortResult Execute()
        {
            var machine = HypervRules.Host(Connect());
            lock (machine.Sync)
            {
                var virtualMachine = HypervRules.FindVirtualMachine(machine, VirtualMachineId);
                var ethernetPort = HypervRules.FindEthernetPort(virtualMachine, PortId);
                var virtualSwitch = HypervRules.FindSwitch(machine, VirtualSwitchId);
                foreach (var other in machine.Hyperv.Switches)
                    other.Ports.RemoveAll(p => p.Kind == EstateSwitchPortKind.VirtualMachine && p.EthernetPortId == ethernetPort.Id);
                var port = new EstateSwitchPort
                {
                    Name = "Dynamic Ethernet Switch Port",
                    Kind = EstateSwitchPortKind.VirtualMachine,
                    VirtualMachineId = virtualMachine.Id,
                    EthernetPortId = ethernetPort.Id,
                    ConnectionId = ethernetPort.Id + "\\C"
                };
                virtualSwitch.Ports.Add(port);
                return new ConnectHypervEthernetPortResult { State = ResultState.Success, ConnectionId = port.ConnectionId };
            }
        }
    }

    /// <summary>
    /// Makes the connection <see cref="ConnectionId"/> (of a virtual machine port or a host
    /// adapter) sure of the relative share <see cref="MinimumBandwidthWeight"/> (1 to 100) of its
    /// switch's bandwidth; throws when the host has no such connection or the weight is out of range.
    /// </summary>
    public class AddHypervBandwidthPortFeature : RemoteAction<RemoteActionResult>
    {
        public string ConnectionId { get; set; }

        public long MinimumBandwidthWeight { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = HypervRules.Host(Connect());
            lock (machine.Sync)
            {
                var port = machine.Hyperv.Switches.SelectMany(s => s.Ports).FirstOrDefault(p => p.ConnectionId != null && p.ConnectionId.Equals(ConnectionId ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException($"The connection '{ConnectionId}' was not found on {machine.Name}.");
                if (MinimumBandwidthWeight < 1 || MinimumBandwidthWeight > 100)
                    throw new ArgumentOutOfRangeException(nameof(MinimumBandwidthWeight), MinimumBandwidthWeight, "A bandwidth weight is from 1 to 100.");
                port.MinimumBandwidthWeight = MinimumBandwidthWeight;
                return new RemoteActionResult { State = ResultState.Success };
            }
        }
    }
}
