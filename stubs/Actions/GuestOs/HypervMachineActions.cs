// Stand-in: the actions library's Hyper-V virtual machine actions (virtual hard disk files, the
// machine and its processors, memory, SCSI controllers, disk and DVD drives, media, network
// adapters and MAC addresses, start and turn off), made on the in-memory estate. A failure throws,
// as the host's management job fails. Starting a machine with an answer file in its DVD drive
// installs its guest (see HypervRules.Start).
using System;
using System.IO;
using System.Linq;
using System.Text;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.GuestOs
{
    /// <summary>
    /// Creates the dynamically growing virtual hard disk file <see cref="Path"/> of at most
    /// <see cref="MaxSizeBytes"/>; throws when the file is there already, the size is zero, or
    /// the host has no such drive or share.
    /// </summary>
    public class CreateHypervVirtualHardDisk : RemoteAction<RemoteActionResult>
    {
        public string Path { get; set; }

        public ulong MaxSizeBytes { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = HypervRules.Host(Connect());
            lock (machine.Sync)
            {
                var path = EstateMachine.NormalizePath(Path);
                if (MaxSizeBytes == 0 || MaxSizeBytes > long.MaxValue)
                    throw new ArgumentOutOfRangeException(nameof(MaxSizeBytes), MaxSizeBytes, "A virtual hard disk needs a size.");
                if (machine.FileExists(path))
                    throw new IOException($"The file '{Path}' exists already on {machine.Name}.");
                if (!ClusterRules.PathExists(machine, path.Substring(0, Math.Max(0, path.LastIndexOf('\\')))))
                    throw new DirectoryNotFoundException($"The path '{Path}' was not found on {machine.Name}.");
                machine.WriteFile(path, Encoding.ASCII.GetBytes("vhdxfile"));
                machine.Hyperv.VirtualHardDisks[path] = new EstateVirtualHardDisk { Path = path, MaxSizeBytes = (long)MaxSizeBytes };
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>The machine created.</summary>
    public class CreateHypervVirtualMachineResult : RemoteActionResult
    {
        public string VirtualMachineId { get; set; }
    }

    /// <summary>
    /// Creates the generation 2 virtual machine <see cref="DisplayName"/> with
    /// <see cref="CpuCount"/> processors and <see cref="RamSizeMb"/> MB of memory, its
    /// configuration under <see cref="DataRoot"/> (the host's default when empty); throws when
    /// the host lacks the processors or folder.
    /// </summary>
    public class CreateHypervVirtualMachine : RemoteAction<CreateHypervVirtualMachineResult>
    {
        public string DisplayName { get; set; }

        public int CpuCount { get; set; }

        public long RamSizeMb { get; set; }

        public string DataRoot { get; set; }

        public override CreateHypervVirtualMachineResult Execute()
        {
            var machine = HypervRules.Host(Connect());
            lock (machine.Sync)
            {
                var dataRoot = string.IsNullOrWhiteSpace(DataRoot)
                    ? machine.Hyperv.DefaultExternalDataRoot ?? machine.SystemDrive.TrimEnd('\\') + "\\ProgramData\\Microsoft\\Windows\\Hyper-V"
                    : EstateMachine.NormalizePath(DataRoot);
                if (string.IsNullOrWhiteSpace(DisplayName))
                    throw new ArgumentException("A virtual machine needs a name.", nameof(DisplayName));
                if (CpuCount < 1 || CpuCount > machine.CpuCount)
                    throw new ArgumentOutOfRangeException(nameof(CpuCount), CpuCount, $"{machine.Name} has {machine.CpuCount} logical processors.");
                if (RamSizeMb < 32)
                    throw new ArgumentOutOfRangeException(nameof(RamSizeMb), RamSizeMb, "A virtual machine needs at least 32 MB of memory.");
                if (!ClusterRules.PathExists(machine, dataRoot))
                    throw new DirectoryNotFoundException($"The path '{dataRoot}' was not found on {machine.Name}.");
                var virtualMachine = new EstateVirtualMachine
                {
                    Name = DisplayName,
                    DataRoot = dataRoot,
                    SubType = "Microsoft:Hyper-V:SubType:2",
                    ProcessorCount = CpuCount,
                    MemoryMb = RamSizeMb
                };
                machine.WriteFile(dataRoot + "\\Virtual Machines\\" + virtualMachine.Id + ".vmcx", Encoding.UTF8.GetBytes(DisplayName));
                machine.VirtualMachines.Add(virtualMachine);
                return new CreateHypervVirtualMachineResult { State = ResultState.Success, VirtualMachineId = virtualMachine.Id };
            }
        }
    }

    /// <summary>The controllers added.</summary>
    public class AddHypervScsiControllerResult : RemoteActionResult
    {
        /// <summary>Their ids, in order.</summary>
        public string[] Controllers { get; set; }
    }

    /// <summary>
    /// Adds <see cref="ControllersCount"/> SCSI controllers (one when not set) to the virtual
    /// machine, which must be off; throws beyond four controllers.
    /// </summary>
    public class AddHypervScsiController : RemoteAction<AddHypervScsiControllerResult>
    {
        private const int MaxControllers = 4;

        public string VirtualMachineId { get; set; }

        public int ControllersCount { get; set; }

        public override AddHypervScsiControllerResult Execute()
        {
            var machine = HypervRules.Host(Connect());
            lock (machine.Sync)
            {
                var virtualMachine = Off(machine, VirtualMachineId);
                var count = ControllersCount <= 0 ? 1 : ControllersCount;
                if (virtualMachine.ScsiControllers.Count + count > MaxControllers)
                    throw new InvalidOperationException($"The virtual machine {virtualMachine.Name} can have at most {MaxControllers} SCSI controllers.");
                var controllers = Enumerable.Range(0, count).Select(i => new EstateVmScsiController { Id = HypervRules.NewResourceId(virtualMachine.Id) }).ToList();
                virtualMachine.ScsiControllers.AddRange(controllers);
                return new AddHypervScsiControllerResult { State = ResultState.Success, Controllers = controllers.Select(c => c.Id).ToArray() };
            }
        }

        /// <summary>The virtual machine of that id when it is off; InvalidOperationException otherwise.</summary>
        internal static EstateVirtualMachine Off(EstateMachine machine, string virtualMachineId)
        {
            var virtualMachine = HypervRules.FindVirtualMachine(machine, virtualMachineId);
            if (virtualMachine.State != EstateVirtualMachineState.Off)
                throw new InvalidOperationException($"The virtual machine {virtualMachine.Name} must be turned off for this change.");
            return virtualMachine;
        }

        /// <summary>
        /// Adds an empty drive at <paramref name="address"/> of the controller; throws when the
        /// place is taken or beyond the controller's 64.
        /// </summary>
        internal static EstateVmDrive AddDrive(EstateMachine machine, string virtualMachineId, string controllerId, int address, bool dvd)
        {
            var virtualMachine = HypervRules.FindVirtualMachine(machine, virtualMachineId);
            var controller = HypervRules.FindController(virtualMachine, controllerId);
            if (address < 0 || address >= 64 || controller.Drives.Any(d => d.Address == address))
                throw new InvalidOperationException($"The place {address} of the SCSI controller of {virtualMachine.Name} is taken or out of range.");
            var drive = new EstateVmDrive { Id = HypervRules.NewResourceId(virtualMachine.Id), IsDvd = dvd, Address = address };
            controller.Drives.Add(drive);
            return drive;
        }
    }

    /// <summary>The drive added.</summary>
    public class AddHypervDiskDriveResult : RemoteActionResult
    {
        public string DiskDriveId { get; set; }
    }

    /// <summary>
    /// Adds an empty disk drive at <see cref="AddressOnParent"/> of the SCSI controller
    /// <see cref="ScsiControllerId"/>.
    /// </summary>
    public class AddHypervDiskDrive : RemoteAction<AddHypervDiskDriveResult>
    {
        public string VirtualMachineId { get; set; }

        public string ScsiControllerId { get; set; }

        public int AddressOnParent { get; set; }

        public override AddHypervDiskDriveResult Execute()
        {
            var machine = HypervRules.Host(Connect());
            lock (machine.Sync)
            {
                var drive = AddHypervScsiController.AddDrive(machine, VirtualMachineId, ScsiControllerId, AddressOnParent, false);
                return new AddHypervDiskDriveResult { State = ResultState.Success, DiskDriveId = drive.Id };
            }
        }
    }

    /// <summary>The drive added.</summary>
    public class AddHypervDvdDriveResult : RemoteActionResult
    {
        public string DvdDriveId { get; set; }
    }

    /// <summary>
    /// Adds an empty DVD drive at <see cref="AddressOnParent"/> of the SCSI controller
    /// <see cref="ScsiControllerId"/>.
    /// </summary>
    public class AddHypervDvdDrive : RemoteAction<AddHypervDvdDriveResult>
    {
        public string VirtualMachineId { get; set; }

        public string ScsiControllerId { get; set; }

        public int AddressOnParent { get; set; }

        public override AddHypervDvdDriveResult Execute()
        {
            var machine = HypervRules.Host(Connect());
            lock (machine.Sync)
            {
                var drive = AddHypervScsiController.AddDrive(machine, VirtualMachineId, ScsiControllerId, AddressOnParent, true);
                return new AddHypervDvdDriveResult { State = ResultState.Success, DvdDriveId = drive.Id };
            }
        }
    }

    /// <summary>
    /// Puts the virtual hard disk file <see cref="VirtualHardDiskPath"/> in the empty disk drive
    /// <see cref="DiskDriveId"/>; throws when the host has no such file or drive, or the file is
    /// in use by a drive already.
    /// </summary>
    public class AddHypervVirtualHardDisk : RemoteAction<RemoteActionResult>
    {
        public string VirtualMachineId { get; set; }

        public string DiskDriveId { get; set; }

        public string VirtualHardDiskPath { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = HypervRules.Host(Connect());
            lock (machine.Sync)
            {
                var path = EstateMachine.NormalizePath(VirtualHardDiskPath);
                var drive = HypervRules.FindDrive(HypervRules.FindVirtualMachine(machine, VirtualMachineId), DiskDriveId, false);
                if (!machine.Hyperv.VirtualHardDisks.ContainsKey(path) || !machine.FileExists(path))
                    throw new FileNotFoundException($"The virtual hard disk '{VirtualHardDiskPath}' was not found on {machine.Name}.", VirtualHardDiskPath);
                if (drive.MediaId != null || machine.VirtualMachines.SelectMany(v => v.ScsiControllers).SelectMany(c => c.Drives).Any(d => path.Equals(d.VirtualHardDiskPath, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException($"The drive or the virtual hard disk '{VirtualHardDiskPath}' is in use.");
                drive.VirtualHardDiskPath = path;
                drive.MediaId = HypervRules.NewResourceId(VirtualMachineId);
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>The media put in the drive.</summary>
    public class MountHypervIsoDiskResult : RemoteActionResult
    {
        /// <summary>The id of the ISO image in the drive.</summary>
        public string VirtualDvdDiskId { get; set; }
    }

    /// <summary>
    /// Puts the ISO image file <see cref="IsoDiskPath"/> of the host in the empty DVD drive
    /// <see cref="DvdDriveId"/>; throws when the host has no such file or drive.
    /// </summary>
    public class MountHypervIsoDisk : RemoteAction<MountHypervIsoDiskResult>
    {
        public string VirtualMachineId { get; set; }

        public string DvdDriveId { get; set; }

        public string IsoDiskPath { get; set; }

        public override MountHypervIsoDiskResult Execute()
        {
            var machine = HypervRules.Host(Connect());
            lock (machine.Sync)
            {
                var drive = HypervRules.FindDrive(HypervRules.FindVirtualMachine(machine, VirtualMachineId), DvdDriveId, true);
                if (!machine.FileExists(IsoDiskPath))
                    throw new FileNotFoundException($"The ISO image '{IsoDiskPath}' was not found on {machine.Name}.", IsoDiskPath);
                if (drive.MediaId != null)
                    throw new InvalidOperationException($"The DVD drive '{DvdDriveId}' holds media already.");
                drive.IsoPath = EstateMachine.NormalizePath(IsoDiskPath);
                drive.MediaId = HypervRules.NewResourceId(VirtualMachineId);
                return new MountHypervIsoDiskResult { State = ResultState.Success, VirtualDvdDiskId = drive.MediaId };
            }
        }
    }

    /// <summary>
    /// Passes the host's available disks (see HypervRules.AvailableDisks) through to the virtual
    /// machine, filling the SCSI controllers <see cref="ScsiControllers"/> in order, 64 disks to
    /// each; disks beyond them stay with the host.
    /// </summary>
    public class AssignHypervStorage : RemoteAction<RemoteActionResult>
    {
        public string VirtualMachineId { get; set; }

        public string[] ScsiControllers { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = HypervRules.Host(Connect());
            lock (machine.Sync)
            {
                var virtualMachine = HypervRules.FindVirtualMachine(machine, VirtualMachineId);
                var controllers = (ScsiControllers ?? new string[0]).Select(id => HypervRules.FindController(virtualMachine, id)).ToList();
                var disks = HypervRules.AvailableDisks(machine).ToList();
                foreach (var controller in controllers)
                {
                    for (var address = 0; address < 64 && disks.Count > 0; address++)
                    {
                        if (controller.Drives.Any(d => d.Address == address))
                            continue;
                        controller.Drives.Add(new EstateVmDrive { Id = HypervRules.NewResourceId(virtualMachine.Id), Address = address, PassthroughDisk = disks[0], MediaId = HypervRules.NewResourceId(virtualMachine.Id) });
                        disks.RemoveAt(0);
                    }
                }
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>The network adapter added.</summary>
    public class AddHypervEthernetPortResult : RemoteActionResult
    {
        /// <summary>Its id (the instance id of its settings).</summary>
        public string PortId { get; set; }
    }

    /// <summary>
    /// Adds the network adapter <see cref="DisplayName"/>, not connected and with a dynamic MAC
    /// address, to the virtual machine; throws beyond eight adapters.
    /// </summary>
    public class AddHypervEthernetPort : RemoteAction<AddHypervEthernetPortResult>
    {
        private const int MaxPorts = 8;

        public string VirtualMachineId { get; set; }

        public string DisplayName { get; set; }

        public override AddHypervEthernetPortResult Execute()
        {
            var machine = HypervRules.Host(Connect());
            lock (machine.Sync)
            {
                var virtualMachine = HypervRules.FindVirtualMachine(machine, VirtualMachineId);
                if (virtualMachine.EthernetPorts.Count >= MaxPorts)
                    throw new InvalidOperationException($"The virtual machine {virtualMachine.Name} can have at most {MaxPorts} network adapters.");
                var port = new EstateVmEthernetPort { Id = HypervRules.NewResourceId(virtualMachine.Id), Name = DisplayName };
                virtualMachine.EthernetPorts.Add(port);
                return new AddHypervEthernetPortResult { State = ResultState.Success, PortId = port.Id };
            }
        }
    }

    /// <summary>
    /// Makes the MAC addresses of the virtual machine's network adapters static, as they are
    /// now; the machine must be off.
    /// </summary>
    public class SetHyperVEthernetPortStaticMacAddresses : RemoteAction<RemoteActionResult>
    {
        public string VirtualMachineId { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = HypervRules.Host(Connect());
            lock (machine.Sync)
            {
                foreach (var port in AddHypervScsiController.Off(machine, VirtualMachineId).EthernetPorts)
                    port.StaticMacAddress = true;
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Removes resources of the virtual machine by id: media leave their drive, a drive or
    /// network adapter leaves the machine with its media or connection, a controller with its
    /// drives; throws for an id the machine has no resource of.
    /// </summary>
    public class RemoveHypervVirtualMachineResource : RemoteAction<RemoteActionResult>
    {
        public string VirtualMachineId { get; set; }

        public string[] Resources { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = HypervRules.Host(Connect());
            lock (machine.Sync)
            {
                var virtualMachine = HypervRules.FindVirtualMachine(machine, VirtualMachineId);
                foreach (var id in Resources ?? new string[0])
                    Remove(machine, virtualMachine, id ?? string.Empty);
            }
            return new RemoteActionResult { State = ResultState.Success };
        }

        private static void Remove(EstateMachine machine, EstateVirtualMachine virtualMachine, string id)
        {
            bool Is(string other) => id.Equals(other, StringComparison.OrdinalIgnoreCase);
            var drives = virtualMachine.ScsiControllers.SelectMany(c => c.Drives).ToList();
            var media = drives.FirstOrDefault(d => d.MediaId != null && Is(d.MediaId));
            if (media != null)
            {
                media.MediaId = media.IsoPath = media.VirtualHardDiskPath = null;
                media.PassthroughDisk = null;
                return;
            }
            if (virtualMachine.ScsiControllers.RemoveAll(c => Is(c.Id)) > 0 || virtualMachine.ScsiControllers.Sum(c => c.Drives.RemoveAll(d => Is(d.Id))) > 0)
                return;
            var port = virtualMachine.EthernetPorts.FirstOrDefault(p => Is(p.Id))
                ?? throw new InvalidOperationException($"The resource '{id}' was not found on virtual machine {virtualMachine.Name}.");
            virtualMachine.EthernetPorts.Remove(port);
            foreach (var virtualSwitch in machine.Hyperv.Switches)
                virtualSwitch.Ports.RemoveAll(p => p.EthernetPortId == port.Id);
        }
    }

    /// <summary>
    /// Starts the virtual machine; see HypervRules.Start for what the guest does. Throws when it
    /// runs already.
    /// </summary>
    public class StartHypervVirtualMachine : RemoteAction<RemoteActionResult>
    {
        public string VirtualMachineId { get; set; }

        public override RemoteActionResult Execute()
        {
            HypervRules.Start(HypervRules.Host(Connect()), VirtualMachineId);
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Turns the virtual machine off at once, as pulling its power; its guest stops answering.
    /// </summary>
    public class TurnOffHypervVirtualMachine : RemoteAction<RemoteActionResult>
    {
        public string VirtualMachineId { get; set; }

        public override RemoteActionResult Execute()
        {
            HypervRules.TurnOff(HypervRules.Host(Connect()), VirtualMachineId);
            return new RemoteActionResult { State = ResultState.Success };
        }
    }
}
