// Stand-in: the Hyper-V part of an estate machine (virtual switches and their ports, host adapters,
// virtual hard disk files, the hardware of its virtual machines) and the rules the Hyper-V actions
// share: a started virtual machine whose DVD holds an answer file installs its guest as a machine
// of the estate.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using EvveVex.Integrations.Common.Management;

namespace EvveVex.SmartDeployment.Stubs.Estate
{
    public partial class Estate
    {
        /// <summary>
        /// Puts on a guest just installed from an answer file what its installation image holds
        /// beyond Windows (the EvveVex software of the image, say); a run or test that knows the
        /// image sets it. Null: the guest holds Windows alone.
        /// </summary>
        public Action<EstateMachine> GuestImageSetup { get; set; }

        // The machine with an adapter that has the static address <name>; null for a name that is
        // not an address. Reads the adapter lists as they are, without the machines' locks.
        private EstateMachine FindByAddress(string name)
        {
            if (!IPAddress.TryParse(name, out var address))
                return null;
            return _machines.Values.FirstOrDefault(m => m.NetworkAdapters.ToArray()
                .Any(a => a != null && !a.DhcpEnabled && a.Addresses.ToArray().Contains(address)));
        }
    }

    /// <summary>
    /// Whether a virtual machine runs.
    /// </summary>
    public enum EstateVirtualMachineState
    {
        Off,
        Running
    }

    /// <summary>
    /// What a virtual switch port connects.
    /// </summary>
    public enum EstateSwitchPortKind
    {
        /// <summary>The physical adapter the switch is bound to.</summary>
        External,

        /// <summary>A network adapter of the host itself (vEthernet).</summary>
        Host,

        /// <summary>An ethernet port of a virtual machine.</summary>
        VirtualMachine
    }

    /// <summary>
    /// The Hyper-V state of a machine beyond its virtual machines.
    /// </summary>
    public class EstateHyperv
    {
        public List<EstateVirtualSwitch> Switches { get; } = new List<EstateVirtualSwitch>();

        /// <summary>The virtual hard disk files created on the machine, by path.</summary>
        public Dictionary<string, EstateVirtualHardDisk> VirtualHardDisks { get; } = new Dictionary<string, EstateVirtualHardDisk>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The folder for virtual machine files; null: Hyper-V's default under ProgramData.</summary>
        public string DefaultExternalDataRoot { get; set; }

        /// <summary>The folder for virtual hard disks; null: Hyper-V's default under the public documents.</summary>
        public string DefaultVirtualHardDiskPath { get; set; }

        /// <summary>How many MAC addresses the machine has given out of its pool.</summary>
        public int MacAddressesGiven { get; set; }
    }

    /// <summary>
    /// A virtual hard disk file.
    /// </summary>
    public class EstateVirtualHardDisk
    {
        public string Path { get; set; }

        /// <summary>The size the disk can grow to, in bytes.</summary>
        public long MaxSizeBytes { get; set; }
    }

    /// <summary>
    /// A Hyper-V virtual switch and its ports.
    /// </summary>
    public class EstateVirtualSwitch
    {
        /// <summary>Its id (Msvm_VirtualEthernetSwitch.Name).</summary>
        public string Id { get; set; } = HypervRules.NewGuid();

        public string Name { get; set; }

        public BandwidthReservationMode BandwidthReservationMode { get; set; }

        public List<EstateSwitchPort> Ports { get; } = new List<EstateSwitchPort>();
    }

    /// <summary>
    /// A port of a virtual switch and the connection (port allocation) made on it.
    /// </summary>
    public class EstateSwitchPort
    {
        /// <summary>Its id (Msvm_EthernetSwitchPort.Name).</summary>
        public string Id { get; set; } = HypervRules.NewGuid();

        public string Name { get; set; }

        public EstateSwitchPortKind Kind { get; set; }

        /// <summary>The id of the connection that made it (its port allocation setting data).</summary>
        public string ConnectionId { get; set; }

        /// <summary>The device id of the host adapter it connects (External and Host ports).</summary>
        public string AdapterDeviceId { get; set; }

        /// <summary>The virtual machine and ethernet port it connects (VirtualMachine ports).</summary>
        public string VirtualMachineId { get; set; }

        public string EthernetPortId { get; set; }

        /// <summary>The relative share of the switch's bandwidth it is sure of; 0 for none.</summary>
        public long MinimumBandwidthWeight { get; set; }
    }

    /// <summary>
    /// A SCSI controller of a virtual machine.
    /// </summary>
    public class EstateVmScsiController
    {
        public string Id { get; set; }

        public List<EstateVmDrive> Drives { get; } = new List<EstateVmDrive>();
    }

    /// <summary>
    /// A disk or DVD drive on a SCSI controller and the media in it: a virtual hard disk file, a
    /// physical disk of the host passed through, or an ISO image.
    /// </summary>
    public class EstateVmDrive
    {
        public string Id { get; set; }

        public bool IsDvd { get; set; }

        /// <summary>Its location on the controller.</summary>
        public int Address { get; set; }

        /// <summary>The id of the media in the drive; null when empty.</summary>
        public string MediaId { get; set; }

        public string VirtualHardDiskPath { get; set; }

        public EstateDisk PassthroughDisk { get; set; }

        public string IsoPath { get; set; }
    }

    /// <summary>
    /// A network adapter of a virtual machine.
    /// </summary>
    public class EstateVmEthernetPort
    {
        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>Twelve hex digits; all zero until Hyper-V gives it one at the first start.</summary>
        public string MacAddress { get; set; } = HypervRules.NoMacAddress;

        /// <summary>Whether the address stays as set instead of coming from the host's pool.</summary>
        public bool StaticMacAddress { get; set; }
    }

    /// <summary>
    /// Rules the Hyper-V actions share.
    /// </summary>
    public static class HypervRules
    {
        /// <summary>The Windows feature that makes a machine a Hyper-V host.</summary>
        public const string Feature = "Hyper-V";

        /// <summary>The address of a port that has none yet.</summary>
        public const string NoMacAddress = "000000000000";

        /// <summary>The prefix of the addresses Hyper-V gives out.</summary>
        private const string MacPrefix = "00155D";

        /// <summary>A new id as Hyper-V writes them: a GUID in upper case.</summary>
        public static string NewGuid() => Guid.NewGuid().ToString().ToUpperInvariant();

        /// <summary>A new id of a resource of the virtual machine <paramref name="virtualMachineId"/>.</summary>
        public static string NewResourceId(string virtualMachineId) => "Microsoft:" + virtualMachineId + "\\" + NewGuid();

        /// <summary>
        /// The machine when it is a Hyper-V host; InvalidOperationException when Hyper-V is not
        /// installed (its management namespace is missing).
        /// </summary>
        public static EstateMachine Host(EstateMachine machine)
        {
            if (!machine.Features.Contains(Feature))
                throw new InvalidOperationException($"Invalid namespace root\\virtualization\\v2 on {machine.Name}: Hyper-V is not installed.");
            return machine;
        }

        /// <summary>The virtual machine of that id; InvalidOperationException when the host has none.</summary>
        public static EstateVirtualMachine FindVirtualMachine(EstateMachine machine, string id)
        {
            return machine.VirtualMachines.FirstOrDefault(v => v.Id.Equals(id ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"The virtual machine '{id}' was not found on {machine.Name}.");
        }

        /// <summary>The switch of that id; InvalidOperationException when the host has none.</summary>
        public static EstateVirtualSwitch FindSwitch(EstateMachine machine, string id)
        {
            return machine.Hyperv.Switches.FirstOrDefault(s => s.Id.Equals(id ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"The virtual switch '{id}' was not found on {machine.Name}.");
        }

        /// <summary>The SCSI controller of that id; InvalidOperationException when the machine has none.</summary>
        public static EstateVmScsiController FindController(EstateVirtualMachine virtualMachine, string id)
        {
            return virtualMachine.ScsiControllers.FirstOrDefault(c => c.Id.Equals(id ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"The SCSI controller '{id}' was not found on virtual machine {virtualMachine.Name}.");
        }

        /// <summary>The drive of that id; InvalidOperationException when the machine has none.</summary>
        public static EstateVmDrive FindDrive(EstateVirtualMachine virtualMachine, string id, bool dvd)
        {
            return virtualMachine.ScsiControllers.SelectMany(c => c.Drives).FirstOrDefault(d => d.IsDvd == dvd && d.Id.Equals(id ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"The {(dvd ? "DVD" : "disk")} drive '{id}' was not found on virtual machine {virtualMachine.Name}.");
        }

        /// <summary>The ethernet port of that id; InvalidOperationException when the machine has none.</summary>
        public static EstateVmEthernetPort FindEthernetPort(EstateVirtualMachine virtualMachine, string id)
        {
            return virtualMachine.EthernetPorts.FirstOrDefault(p => p.Id.Equals(id ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"The ethernet port '{id}' was not found on virtual machine {virtualMachine.Name}.");
        }

        /// <summary>The switch port a port of a virtual machine is connected by, or null.</summary>
        public static EstateSwitchPort SwitchPortOf(EstateMachine machine, EstateVmEthernetPort port)
        {
            return machine.Hyperv.Switches.SelectMany(s => s.Ports).FirstOrDefault(p => p.Kind == EstateSwitchPortKind.VirtualMachine && p.EthernetPortId == port.Id);
        }

        /// <summary>The adapters that a switch can be bound to: the Ethernet adapters that are not the host's vEthernet ones.</summary>
        public static IEnumerable<EstateNetworkAdapter> PhysicalAdapters(EstateMachine machine)
        {
            var hostAdapters = machine.Hyperv.Switches.SelectMany(s => s.Ports).Where(p => p.Kind == EstateSwitchPortKind.Host).Select(p => p.AdapterDeviceId).ToList();
            return machine.NetworkAdapters.Where(a => !a.IsFibreChannel && !hostAdapters.Contains(a.DeviceId, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The disks the host can pass through to a virtual machine: offline, not the boot disk,
        /// and not passed through already.
        /// </summary>
        public static IEnumerable<EstateDisk> AvailableDisks(EstateMachine machine)
        {
            var used = machine.VirtualMachines.SelectMany(v => v.ScsiControllers).SelectMany(c => c.Drives).Select(d => d.PassthroughDisk).Where(d => d != null).ToList();
            return machine.Disks.Where(d => !d.IsOnline && !d.IsBoot && !used.Contains(d)).OrderBy(d => d.Number);
        }

        /// <summary>
        /// The next address of the host's pool: 00155D, two bytes of the host's name, and a count;
        /// one that another port of the estate has is passed over.
        /// </summary>
        public static string NextMacAddress(EstateMachine machine)
        {
            var used = Estate.Current.Machines.SelectMany(m => m.VirtualMachines.ToArray()).SelectMany(v => v.EthernetPorts.ToArray()).Select(p => p.MacAddress)
                .Concat(Estate.Current.Machines.SelectMany(m => m.NetworkAdapters.ToArray()).Select(a => Digits(a.MacAddress))).ToList();
            var hostBytes = machine.Name.ToUpperInvariant().Aggregate(17, (hash, c) => unchecked(hash * 31 + c)) & 0xFFFF;
            while (true)
            {
                var count = ++machine.Hyperv.MacAddressesGiven;
                var address = MacPrefix + (hostBytes + (count >> 8) & 0xFFFF).ToString("X4") + (count & 0xFF).ToString("X2");
                if (!used.Contains(address, StringComparer.OrdinalIgnoreCase))
                    return address;
            }
        }

        /// <summary>The twelve hex digits of a MAC address, in upper case.</summary>
        public static string Digits(string macAddress) => new string((macAddress ?? string.Empty).Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();

        /// <summary>
        /// Starts the virtual machine: its ports without an address get one from the host's pool;
        /// then, when a DVD drive holds an ISO file of the host with an answer file, its guest
        /// installs and becomes a machine of the estate named as the answer file says, unless one
        /// of that name is there already. A guest installed before answers again. Throws when it
        /// runs already or the host's memory not used by running machines is too little.
        /// </summary>
        public static void Start(EstateMachine host, string virtualMachineId)
        {
            EstateVirtualMachine virtualMachine;
            List<byte[]> isoImages;
            lock (host.Sync)
            {
                virtualMachine = FindVirtualMachine(host, virtualMachineId);
                if (virtualMachine.State == EstateVirtualMachineState.Running)
                    throw new InvalidOperationException($"The virtual machine {virtualMachine.Name} is running already.");
                var memoryInUse = host.VirtualMachines.Where(v => v.State == EstateVirtualMachineState.Running).Sum(v => v.MemoryMb);
                if ((memoryInUse + virtualMachine.MemoryMb) << 20 > host.MemoryBytes)
                    throw new InvalidOperationException($"Not enough memory in {host.Name} to start the virtual machine {virtualMachine.Name}.");
                foreach (var port in virtualMachine.EthernetPorts.Where(p => p.MacAddress == NoMacAddress))
                    port.MacAddress = NextMacAddress(host);
                virtualMachine.State = EstateVirtualMachineState.Running;
                isoImages = virtualMachine.ScsiControllers.SelectMany(c => c.Drives).Where(d => d.IsDvd && d.IsoPath != null && host.FileExists(d.IsoPath))
                    .Select(d => host.ReadFile(d.IsoPath)).ToList();
            }
            if (virtualMachine.GuestName != null)
            {
                SetGuestReachable(virtualMachine, true);
                return;
            }
            var answerFile = isoImages.Select(AnswerFile.FromIso).FirstOrDefault(a => a != null && !string.IsNullOrWhiteSpace(a.ComputerName));
            if (answerFile == null || Estate.Current.Find(answerFile.ComputerName) != null)
                return;
            var guest = InstallGuest(host, virtualMachine, answerFile);
            lock (host.Sync)
            {
                virtualMachine.GuestName = guest.Name;
            }
        }

        /// <summary>Turns the virtual machine off; its guest stops answering.</summary>
        public static void TurnOff(EstateMachine host, string virtualMachineId)
        {
            EstateVirtualMachine virtualMachine;
            lock (host.Sync)
            {
                virtualMachine = FindVirtualMachine(host, virtualMachineId);
                virtualMachine.State = EstateVirtualMachineState.Off;
            }
            SetGuestReachable(virtualMachine, false);
        }

        private static void SetGuestReachable(EstateVirtualMachine virtualMachine, bool reachable)
        {
            var guest = virtualMachine.GuestName == null ? null : Estate.Current.Find(virtualMachine.GuestName);
            if (guest != null)
                guest.IsReachable = reachable;
        }

        // The guest as Windows Setup leaves it: the answer file's name, Administrator password and
        // addresses; the virtual machine's processors, memory, ports and disks.
        private static EstateMachine InstallGuest(EstateMachine host, EstateVirtualMachine virtualMachine, AnswerFile answerFile)
        {
            var credential = new NetworkCredential("Administrator", answerFile.AdministratorPassword ?? string.Empty);
            var guest = Estate.Current.AddMachine(answerFile.ComputerName, credential);
            lock (guest.Sync)
            {
                guest.CpuCount = virtualMachine.ProcessorCount;
                guest.MemoryBytes = virtualMachine.MemoryMb << 20;
                if (answerFile.WindowsVersion != null)
                    guest.OsVersion = answerFile.WindowsVersion;
                var administrator = new EstateUser(credential.UserName, credential.Password);
                administrator.Groups.Add("Administrators");
                guest.LocalUsers.Add(administrator.Name, administrator);
                guest.Services.Add("MSiSCSI", new EstateService("MSiSCSI", ServiceStartMode.Manual, ServiceControllerStatus.Stopped) { DisplayName = "Microsoft iSCSI Initiator Service" });
                lock (host.Sync)
                {
                    foreach (var port in virtualMachine.EthernetPorts)
                        guest.NetworkAdapters.Add(GuestAdapter(guest.NetworkAdapters.Count, port, answerFile.Interfaces.FirstOrDefault(i => Digits(i.MacAddress) == port.MacAddress)));
                    foreach (var drive in virtualMachine.ScsiControllers.SelectMany(c => c.Drives).Where(d => !d.IsDvd))
                        guest.Disks.Add(GuestDisk(host, drive, guest.Disks.Count));
                }
            }
            Estate.Current.GuestImageSetup?.Invoke(guest);
            return guest;
        }

        private static EstateNetworkAdapter GuestAdapter(int index, EstateVmEthernetPort port, AnswerFileInterface settings)
        {
            var adapter = new EstateNetworkAdapter
            {
                Name = index == 0 ? "Ethernet" : "Ethernet " + (index + 1),
                Description = index == 0 ? "Microsoft Hyper-V Network Adapter" : "Microsoft Hyper-V Network Adapter #" + (index + 1),
                DeviceId = "{" + NewGuid() + "}",
                MacAddress = string.Join("-", Enumerable.Range(0, 6).Select(i => port.MacAddress.Substring(i * 2, 2))),
                DhcpEnabled = settings == null || settings.DhcpEnabled
            };
            if (settings != null && !settings.DhcpEnabled)
            {
                foreach (var address in settings.Addresses)
                {
                    adapter.Addresses.Add(address.Item1);
                    adapter.SubnetMasks.Add(Mask(address.Item2));
                }
                adapter.Gateways.AddRange(settings.Gateways);
            }
            if (settings != null)
                adapter.DnsServers.AddRange(settings.DnsServers);
            return adapter;
        }

        private static IPAddress Mask(int prefixLength)
        {
            var bits = prefixLength <= 0 ? 0u : uint.MaxValue << (32 - Math.Min(prefixLength, 32));
            return new IPAddress(new[] { (byte)(bits >> 24), (byte)(bits >> 16), (byte)(bits >> 8), (byte)bits });
        }

        // The system disk of a virtual hard disk holds Windows on C:; a disk passed through shows
        // as it is on the host.
        private static EstateDisk GuestDisk(EstateMachine host, EstateVmDrive drive, int number)
        {
            if (drive.PassthroughDisk != null)
            {
                var source = drive.PassthroughDisk;
                return new EstateDisk
                {
                    Number = number, Size = source.Size, PartitionStyle = source.PartitionStyle, FriendlyName = source.FriendlyName,
                    SerialNumber = source.SerialNumber, UniqueId = source.UniqueId, BusType = source.BusType
                };
            }
            host.Hyperv.VirtualHardDisks.TryGetValue(drive.VirtualHardDiskPath ?? string.Empty, out var file);
            var disk = new EstateDisk
            {
                Number = number, Size = file?.MaxSizeBytes ?? 0, PartitionStyle = number == 0 ? EstatePartitionStyle.Gpt : EstatePartitionStyle.Raw,
                IsBoot = number == 0, FriendlyName = "Msft Virtual Disk", BusType = "SAS"
            };
            if (number == 0)
            {
                var size = Math.Max(0, disk.Size - (600L << 20));
                // Windows after the EFI system and reserved partitions.
                disk.Partitions.Add(new EstatePartition { Number = 3, DriveLetter = 'C', Size = size, FreeSpace = Math.Max(0, size - (12L << 30)), FileSystem = "NTFS" });
            }
            return disk;
        }
    }
}
