// Stand-in: the Hyper-V management classes of a host (root\virtualization\v2) that the templates
// read, with the properties they use, and one reading of them from an estate machine: its virtual
// machines, switches, switch ports, external ports and the associations between them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.Integrations.Common.Management
{
    /// <summary>
    /// How a virtual switch shares its bandwidth among its ports.
    /// </summary>
    public enum BandwidthReservationMode
    {
        /// <summary>Hyper-V chooses.</summary>
        Automatic = 0,

        /// <summary>Each port is sure of a relative share (a weight).</summary>
        Weight = 1,

        /// <summary>Each port is sure of a number of bits per second.</summary>
        Absolute = 2,

        /// <summary>No port is sure of any share.</summary>
        None = 3
    }
}

namespace EvveVex.Integrations.Common.Management.root.virtualization.v2
{
    /// <summary>
    /// How a guest got an IP address.
    /// </summary>
    public enum GuestIpAddressOrigin
    {
        Unknown = 0,
        Other = 1,
        Static = 2,
        Dhcp = 3,

        /// <summary>Made up by the guest itself (169.254.x.x).</summary>
        LinkLayer = 4
    }

    /// <summary>
    /// An object of the host's virtualization namespace, known by its path.
    /// </summary>
    public abstract class VirtualizationObject
    {
        /// <summary>The object's path, as the associator queries take it.</summary>
        public string Path { get; set; }

        public string ElementName { get; set; }
    }

    /// <summary>A virtual machine.</summary>
    public class Msvm_ComputerSystem : VirtualizationObject
    {
        /// <summary>The virtual machine's id.</summary>
        public string Name { get; set; }
    }

    /// <summary>The settings of a virtual machine.</summary>
    public class Msvm_VirtualSystemSettingData : VirtualizationObject
    {
        public string InstanceId { get; set; }
    }

    /// <summary>A resource of a virtual machine or switch (a port, a connection...).</summary>
    public class Msvm_ResourceAllocationSettingData : VirtualizationObject
    {
        public string InstanceId { get; set; }

        /// <summary>For an ethernet port its MAC address, twelve hex digits.</summary>
        public string Address { get; set; }
    }

    /// <summary>A network adapter of a virtual machine.</summary>
    public class Msvm_SyntheticEthernetPortSettingData : Msvm_ResourceAllocationSettingData
    {
    }

    /// <summary>The connection of a network adapter to a switch port.</summary>
    public class Msvm_EthernetPortAllocationSettingData : Msvm_ResourceAllocationSettingData
    {
    }

    /// <summary>A port of a virtual switch.</summary>
    public class Msvm_EthernetSwitchPort : VirtualizationObject
    {
        /// <summary>The port's id.</summary>
        public string Name { get; set; }
    }

    /// <summary>A virtual switch.</summary>
    public class Msvm_VirtualEthernetSwitch : VirtualizationObject
    {
        /// <summary>The switch's id.</summary>
        public string Name { get; set; }
    }

    /// <summary>The settings of a virtual switch.</summary>
    public class Msvm_VirtualEthernetSwitchSettingData : VirtualizationObject
    {
        public BandwidthReservationMode BandwidthReservationMode { get; set; }
    }

    /// <summary>A physical network adapter of the host that a switch can be bound to.</summary>
    public class Msvm_ExternalEthernetPort : VirtualizationObject
    {
        /// <summary>"Microsoft:" and the adapter's device id.</summary>
        public string DeviceId { get; set; }

        /// <summary>The adapter's MAC address, twelve hex digits.</summary>
        public string PermanentAddress { get; set; }

        /// <summary>Whether a switch is bound to it.</summary>
        public bool IsBound { get; set; }
    }

    /// <summary>The host's defaults for virtual machine files.</summary>
    public class Msvm_VirtualSystemManagementServiceSettingData : VirtualizationObject
    {
        public string DefaultExternalDataRoot { get; set; }

        public string DefaultVirtualHardDiskPath { get; set; }
    }

    /// <summary>The IP settings the guest reports for one of its network adapters.</summary>
    public class Msvm_GuestNetworkAdapterConfiguration : VirtualizationObject
    {
        public bool DhcpEnabled { get; set; }

        public IPAddress[] IpAddresses { get; set; }

        /// <summary>How each of <see cref="IpAddresses"/> was got, in the same order.</summary>
        public GuestIpAddressOrigin[] IpAddressOrigins { get; set; }
    }

    /// <summary>
    /// The virtualization objects of a host as they are when read, with their associations.
    /// </summary>
    internal class HypervView
    {
        private readonly List<VirtualizationObject> _objects = new List<VirtualizationObject>();
        private readonly List<Tuple<VirtualizationObject, VirtualizationObject>> _links = new List<Tuple<VirtualizationObject, VirtualizationObject>>();
        private readonly string _root;

        private HypervView(EstateMachine machine)
        {
            _root = "\\\\" + machine.FullyQualifiedName + "\\root\\virtualization\\v2:";
            var systemDrive = machine.SystemDrive.TrimEnd('\\');
            ServiceSettings = Add(new Msvm_VirtualSystemManagementServiceSettingData
            {
                DefaultExternalDataRoot = machine.Hyperv.DefaultExternalDataRoot ?? systemDrive + "\\ProgramData\\Microsoft\\Windows\\Hyper-V",
                DefaultVirtualHardDiskPath = machine.Hyperv.DefaultVirtualHardDiskPath ?? systemDrive + "\\Users\\Public\\Documents\\Hyper-V\\Virtual Hard Disks"
            }, "InstanceID", "Microsoft:" + machine.FullyQualifiedName);
            var external = HypervRules.PhysicalAdapters(machine).ToDictionary(a => a.DeviceId, a => Add(new Msvm_ExternalEthernetPort
            {
                DeviceId = "Microsoft:" + a.DeviceId,
                ElementName = a.Description ?? a.Name,
                PermanentAddress = HypervRules.Digits(a.MacAddress)
            }, "DeviceID", "Microsoft:" + a.DeviceId), StringComparer.OrdinalIgnoreCase);
            var connections = new Dictionary<string, Msvm_EthernetPortAllocationSettingData>(StringComparer.OrdinalIgnoreCase);
            foreach (var estateSwitch in machine.Hyperv.Switches)
            {
                var virtualSwitch = Add(new Msvm_VirtualEthernetSwitch { Name = estateSwitch.Id, ElementName = estateSwitch.Name }, "Name", estateSwitch.Id);
                Switches.Add(virtualSwitch);
                var settings = Add(new Msvm_VirtualEthernetSwitchSettingData { ElementName = estateSwitch.Name, BandwidthReservationMode = estateSwitch.BandwidthReservationMode }, "InstanceID", "Microsoft:" + estateSwitch.Id);
                SwitchSettings.Add(Tuple.Create(virtualSwitch, settings));
                Link(virtualSwitch, settings);
                foreach (var estatePort in estateSwitch.Ports)
                {
                    var switchPort = Add(new Msvm_EthernetSwitchPort { Name = estatePort.Id, ElementName = estatePort.Name }, "Name", estatePort.Id);
                    SwitchPortIds[switchPort] = estatePort;
                    Link(virtualSwitch, switchPort);
                    if (estatePort.Kind == EstateSwitchPortKind.External && external.TryGetValue(estatePort.AdapterDeviceId ?? string.Empty, out var externalPort))
                    {
                        externalPort.IsBound = true;
                        SwitchPorts.Add(Tuple.Create(virtualSwitch, externalPort));
                        Link(switchPort, externalPort);
                    }
                    if (estatePort.ConnectionId == null)
                        continue;
                    var connection = Add(new Msvm_EthernetPortAllocationSettingData { InstanceId = estatePort.ConnectionId, ElementName = estatePort.Name }, "InstanceID", estatePort.ConnectionId);
                    connections[estatePort.EthernetPortId ?? estatePort.ConnectionId] = connection;
                    Link(connection, switchPort);
                }
            }
            ExternalPorts.AddRange(external.Values);
            foreach (var estateMachine in machine.VirtualMachines)
            {
                var virtualMachine = Add(new Msvm_ComputerSystem { Name = estateMachine.Id, ElementName = estateMachine.Name }, "Name", estateMachine.Id);
                VirtualMachines.Add(virtualMachine);
                var settings = Add(new Msvm_VirtualSystemSettingData { InstanceId = "Microsoft:" + estateMachine.Id, ElementName = estateMachine.Name }, "InstanceID", "Microsoft:" + estateMachine.Id);
                Link(virtualMachine, settings);
                foreach (var estatePort in estateMachine.EthernetPorts)
                {
                    var port = Add(new Msvm_SyntheticEthernetPortSettingData { InstanceId = estatePort.Id, ElementName = estatePort.Name, Address = estatePort.MacAddress }, "InstanceID", estatePort.Id);
                    Resources.Add(port);
                    Link(settings, port);
                    if (connections.TryGetValue(estatePort.Id, out var connection))
                        Link(port, connection);
                }
            }
        }

        public Msvm_VirtualSystemManagementServiceSettingData ServiceSettings { get; }

        public List<Msvm_ExternalEthernetPort> ExternalPorts { get; } = new List<Msvm_ExternalEthernetPort>();

        public List<Msvm_VirtualEthernetSwitch> Switches { get; } = new List<Msvm_VirtualEthernetSwitch>();

        /// <summary>Each switch with the external port it is bound to.</summary>
        public List<Tuple<Msvm_VirtualEthernetSwitch, Msvm_ExternalEthernetPort>> SwitchPorts { get; } = new List<Tuple<Msvm_VirtualEthernetSwitch, Msvm_ExternalEthernetPort>>();

        /// <summary>Each switch with its settings.</summary>
        public List<Tuple<Msvm_VirtualEthernetSwitch, Msvm_VirtualEthernetSwitchSettingData>> SwitchSettings { get; } = new List<Tuple<Msvm_VirtualEthernetSwitch, Msvm_VirtualEthernetSwitchSettingData>>();

        public List<Msvm_ComputerSystem> VirtualMachines { get; } = new List<Msvm_ComputerSystem>();

        /// <summary>The network adapters of the virtual machines.</summary>
        public List<Msvm_ResourceAllocationSettingData> Resources { get; } = new List<Msvm_ResourceAllocationSettingData>();

        /// <summary>The estate port behind each switch port read.</summary>
        public Dictionary<Msvm_EthernetSwitchPort, EstateSwitchPort> SwitchPortIds { get; } = new Dictionary<Msvm_EthernetSwitchPort, EstateSwitchPort>();

        /// <summary>The host's objects as they are now; InvalidOperationException when Hyper-V is not installed.</summary>
        public static HypervView Read(EstateMachine machine)
        {
            lock (machine.Sync)
            {
                return new HypervView(HypervRules.Host(machine));
            }
        }

        /// <summary>The objects of the class <typeparamref name="T"/>.</summary>
        public IEnumerable<T> Instances<T>() where T : VirtualizationObject => _objects.OfType<T>();

        /// <summary>The objects of the class <typeparamref name="T"/> associated with the object at <paramref name="path"/>.</summary>
        public IEnumerable<T> Associators<T>(string path) where T : VirtualizationObject
        {
            return _links.Where(l => l.Item1.Path.Equals(path, StringComparison.OrdinalIgnoreCase)).Select(l => l.Item2)
                .Concat(_links.Where(l => l.Item2.Path.Equals(path, StringComparison.OrdinalIgnoreCase)).Select(l => l.Item1))
                .OfType<T>();
        }

        private T Add<T>(T instance, string key, string value) where T : VirtualizationObject
        {
            instance.Path = _root + typeof(T).Name + "." + key + "=\"" + value.Replace("\\", "\\\\") + "\"";
            _objects.Add(instance);
            return instance;
        }

        private void Link(VirtualizationObject first, VirtualizationObject second)
        {
            _links.Add(Tuple.Create(first, second));
        }
    }
}
