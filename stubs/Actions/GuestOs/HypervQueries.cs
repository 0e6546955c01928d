// Stand-in: the actions library's Hyper-V queries (the host, its inventory of adapters, switches,
// disks and virtual machines, the resources of a machine, the addresses its guest reports), read
// from the in-memory estate.
using System;
using System.Linq;
using System.Net;
using EvveVex.Integrations.Common.Management.root.Microsoft.Windows.Storage;
using EvveVex.Integrations.Common.Management.root.virtualization.v2;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.GuestOs
{
    /// <summary>The host reached.</summary>
    public class QueryHypervHostResult : RemoteActionResult
    {
        /// <summary>The host name with its DNS domain.</summary>
        public string FullyQualifiedName { get; set; }
    }

    /// <summary>
    /// Reaches the Hyper-V host; throws when it cannot be reached, does not let the credential
    /// in, or has no Hyper-V.
    /// </summary>
    public class QueryHypervHost : RemoteAction<QueryHypervHostResult>
    {
        public override QueryHypervHostResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                return new QueryHypervHostResult { State = ResultState.Success, FullyQualifiedName = HypervRules.Host(machine).FullyQualifiedName };
            }
        }
    }

    /// <summary>What a Hyper-V host has, read at one time.</summary>
    public class QueryHypervInventoryResult : RemoteActionResult
    {
        /// <summary>The host's default folders for virtual machines and their disks.</summary>
        public Msvm_VirtualSystemManagementServiceSettingData VirtualSystemServiceSettingData { get; set; }

        /// <summary>The physical adapters a switch can be bound to.</summary>
        public Msvm_ExternalEthernetPort[] ExternalPorts { get; set; }

        public Msvm_VirtualEthernetSwitch[] VirtualSwitches { get; set; }

        /// <summary>Each switch with the external port (one of <see cref="ExternalPorts"/>) it is bound to.</summary>
        public Tuple<Msvm_VirtualEthernetSwitch, Msvm_ExternalEthernetPort>[] SwitchPorts { get; set; }

        /// <summary>Each switch (one of <see cref="VirtualSwitches"/>) with its settings.</summary>
        public Tuple<Msvm_VirtualEthernetSwitch, Msvm_VirtualEthernetSwitchSettingData>[] SwitchSettings { get; set; }

        /// <summary>The disks the host can pass through to a virtual machine.</summary>
        public MSFT_Disk[] AllAvailableStorage { get; set; }

        public Msvm_ComputerSystem[] VirtualMachines { get; set; }
    }

    /// <summary>
    /// Reads the host's Hyper-V inventory: default folders, external ports, switches and the
    /// ports they are bound to, disks available to pass through (see HypervRules.AvailableDisks),
    /// and virtual machines.
    /// </summary>
    public class QueryHypervInventory : RemoteAction<QueryHypervInventoryResult>
    {
        public override QueryHypervInventoryResult Execute()
        {
            var machine = Connect();
            var view = HypervView.Read(machine);
            MSFT_Disk[] disks;
            lock (machine.Sync)
            {
                disks = HypervRules.AvailableDisks(machine).Select(d => new MSFT_Disk
                {
                    ObjectId = d.UniqueId ?? machine.FullyQualifiedName + "\\PhysicalDisk" + d.Number,
                    Location = "Integrated : Adapter 0 : Port 0 : Target 0 : LUN " + d.Number
                }).ToArray();
            }
            return new QueryHypervInventoryResult
            {
                State = ResultState.Success,
                VirtualSystemServiceSettingData = view.ServiceSettings,
                ExternalPorts = view.ExternalPorts.ToArray(),
                VirtualSwitches = view.Switches.ToArray(),
                SwitchPorts = view.SwitchPorts.ToArray(),
                SwitchSettings = view.SwitchSettings.ToArray(),
                AllAvailableStorage = disks,
                VirtualMachines = view.VirtualMachines.ToArray()
            };
        }
    }

    /// <summary>The resources read.</summary>
    public class QueryHypervVirtualMachineResourcesResult : RemoteActionResult
    {
        public Msvm_ResourceAllocationSettingData[] Resources { get; set; }
    }

    /// <summary>
    /// Reads the network adapters of the virtual machine whose ids are <see cref="Resources"/>
    /// (each with its MAC address); throws for an id the machine has no adapter of.
    /// </summary>
    public class QueryHypervVirtualMachineResources : RemoteAction<QueryHypervVirtualMachineResourcesResult>
    {
        public string VirtualMachineId { get; set; }

        public string[] Resources { get; set; }

        public override QueryHypervVirtualMachineResourcesResult Execute()
        {
            var machine = Connect();
            var view = HypervView.Read(machine);
            var virtualMachine = view.VirtualMachines.FirstOrDefault(v => v.Name.Equals(VirtualMachineId ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"The virtual machine '{VirtualMachineId}' was not found on {machine.Name}.");
            var settings = view.Associators<Msvm_VirtualSystemSettingData>(virtualMachine.Path).First();
            var owned = view.Associators<Msvm_SyntheticEthernetPortSettingData>(settings.Path).ToList();
            var resources = (Resources ?? new string[0]).Select(id => owned.FirstOrDefault(r => r.InstanceId.Equals(id ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"The resource '{id}' was not found on virtual machine {virtualMachine.ElementName}.")).ToArray();
            return new QueryHypervVirtualMachineResourcesResult { State = ResultState.Success, Resources = resources };
        }
    }

    /// <summary>The guest's settings read.</summary>
    public class GetHypervGuestNetworkAdapterResult : RemoteActionResult
    {
        public Msvm_GuestNetworkAdapterConfiguration GuestNetworkAdapter { get; set; }
    }

    /// <summary>
    /// Reads the IP settings that the running guest of the virtual machine reports for its
    /// adapter of the port <see cref="PortId"/> (matched by MAC address): DHCP or not, and each
    /// address with how it was got. Throws when the machine does not run an installed guest or
    /// the guest has no such adapter.
    /// </summary>
    public class GetHypervGuestNetworkAdapter : RemoteAction<GetHypervGuestNetworkAdapterResult>
    {
        public string VirtualMachineId { get; set; }

        public string PortId { get; set; }

        public override GetHypervGuestNetworkAdapterResult Execute()
        {
            var machine = HypervRules.Host(Connect());
            string guestName, macAddress;
            lock (machine.Sync)
            {
                var virtualMachine = HypervRules.FindVirtualMachine(machine, VirtualMachineId);
                macAddress = HypervRules.FindEthernetPort(virtualMachine, PortId).MacAddress;
                guestName = virtualMachine.State == EstateVirtualMachineState.Running ? virtualMachine.GuestName : null;
            }
            var guest = (guestName == null ? null : Estate.Current.Find(guestName))
                ?? throw new InvalidOperationException($"The guest of virtual machine '{VirtualMachineId}' reports no data.");
            lock (guest.Sync)
            {
                var adapter = guest.NetworkAdapters.FirstOrDefault(a => HypervRules.Digits(a.MacAddress) == macAddress)
                    ?? throw new InvalidOperationException($"The guest {guest.Name} has no adapter of the port '{PortId}'.");
                var linkLocal = new IPNetwork(IPAddress.Parse("169.254.0.0"), 16);
                return new GetHypervGuestNetworkAdapterResult
                {
                    State = ResultState.Success,
                    GuestNetworkAdapter = new Msvm_GuestNetworkAdapterConfiguration
                    {
                        ElementName = adapter.Name,
                        DhcpEnabled = adapter.DhcpEnabled,
                        IpAddresses = adapter.Addresses.ToArray(),
                        IpAddressOrigins = adapter.Addresses.Select(a => linkLocal.Contains(a) ? GuestIpAddressOrigin.LinkLayer
                            : adapter.DhcpEnabled ? GuestIpAddressOrigin.Dhcp : GuestIpAddressOrigin.Static).ToArray()
                    }
                };
            }
        }
    }
}
