// Stand-in: the Proxmox actions on the virtual machines of a node of the in-memory estate: create
// (system disk, ISO device), ISO devices, disks of the node given through, network devices and
// their MAC addresses, start (a guest installs from an answer ISO) and stop, the tasks they run, the
// node's processors and memory, and the guest's answer disc.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.ProxmoxGuestOs
{
    /// <summary>
    /// What an action that starts a task of the node gave: the task's UPID.
    /// </summary>
    public class ProxmoxTaskResult : RemoteActionResult
    {
        public string UPId { get; set; }
    }

    /// <summary>
    /// The guest's answer disc, as the Hyper-V deployment builds it (the computer name falls back
    /// to <see cref="GuestOs.CreateAutounattendIso.VirtualMachineName"/>).
    /// </summary>
    public class CreateAutounattendIso : GuestOs.CreateAutounattendIso
    {
    }

    /// <summary>
    /// Creates on the node ComputerName the virtual machine <see cref="VirtualMachineId"/> (a
    /// number no machine of the cluster has) named <see cref="DisplayName"/>: its processors,
    /// memory and settings, a system disk of <see cref="DiskSizeGB"/> in
    /// <see cref="TargetVMStorageDeviceName"/>, and the ISO image <see cref="IsoFileName"/> of
    /// <see cref="TargetISOStorageDeviceName"/> in its first ISO device. A task makes it, which
    /// fails when a storage is missing, the image is not there or the disk has not the room.
    /// </summary>
    public class CreateProxmoxVirtualMachine : RemoteAction<ProxmoxTaskResult>
    {
        public string DisplayName { get; set; }

        public string VirtualMachineId { get; set; }

        public ulong DiskSizeGB { get; set; }

        public string TargetVMStorageDeviceName { get; set; }

        public string IsoFileName { get; set; }

        public string TargetISOStorageDeviceName { get; set; }

        /// <summary>Cores of each socket.</summary>
        public int CpuCount { get; set; }

        /// <summary>The CPU type the guest sees (host, x86-64-v2-AES...).</summary>
        public string CpuProcessor { get; set; }

        public int RamSizeMb { get; set; }

        public string VirtualMachineAgent { get; set; }

        public string VmHardwareModel { get; set; }

        public string ScsiHardware { get; set; }

        public int ShutDownTimeOut { get; set; }

        public int ShutDownOrder { get; set; }

        public bool Protection { get; set; }

        public string VmArchitecture { get; set; }

        public int VmMemoryBalloon { get; set; }

        public string VmBIOS { get; set; }

        public int VmSockets { get; set; }

        public bool OnBoot { get; set; }

        public string OStype { get; set; }

        public override ProxmoxTaskResult Execute()
        {
            var machine = ProxmoxRules.Connect(ComputerName, Credential);
            var node = EstateProxmoxNode.Of(machine);
            if (!int.TryParse(VirtualMachineId, NumberStyles.None, CultureInfo.InvariantCulture, out var number) || number < 100)
                throw new ArgumentException($"invalid VM id '{VirtualMachineId}'");
            var id = number.ToString(CultureInfo.InvariantCulture);
            if (ProxmoxRules.Members(machine, node).Any(m => EstateProxmoxNode.Of(m).VmConfigs.ContainsKey(id)))
                throw new InvalidOperationException($"VM {id} already exists");
            var upid = ProxmoxRules.RunTask(machine, "qmcreate", id, () =>
            {
                lock (machine.Sync)
                {
                    var diskStorage = ProxmoxRules.Storage(machine, TargetVMStorageDeviceName, "images");
                    var isoPath = ProxmoxRules.ContentPath(ProxmoxRules.Storage(machine, TargetISOStorageDeviceName, "iso"), "iso", IsoFileName);
                    if (!machine.FileExists(isoPath))
                        throw new InvalidOperationException($"volume '{TargetISOStorageDeviceName}:iso/{IsoFileName}' does not exist");
                    var size = (long)DiskSizeGB << 30;
                    if (size > ProxmoxRules.Available(machine, diskStorage))
                        throw new InvalidOperationException($"unable to create VM {id} - not enough free space in storage '{diskStorage.Name}'");
                    var diskPath = ProxmoxRules.ContentPath(diskStorage, "images", $"{id}/vm-{id}-disk-0.raw");
                    machine.Hyperv.VirtualHardDisks[diskPath] = new EstateVirtualHardDisk { Path = diskPath, MaxSizeBytes = size };
                    var sockets = Math.Max(1, VmSockets);
                    node.VmConfigs[id] = new Dictionary<string, string>
                    {
                        ["name"] = DisplayName, ["cores"] = CpuCount.ToString(CultureInfo.InvariantCulture), ["sockets"] = sockets.ToString(CultureInfo.InvariantCulture),
                        ["cpu"] = CpuProcessor, ["memory"] = RamSizeMb.ToString(CultureInfo.InvariantCulture), ["balloon"] = VmMemoryBalloon.ToString(CultureInfo.InvariantCulture),
                        ["agent"] = VirtualMachineAgent, ["machine"] = VmHardwareModel, ["scsihw"] = ScsiHardware, ["arch"] = VmArchitecture, ["bios"] = VmBIOS,
                        ["ostype"] = OStype, ["onboot"] = OnBoot ? "1" : "0", ["protection"] = Protection ? "1" : "0",
                        ["startup"] = $"order={ShutDownOrder},down={ShutDownTimeOut}",
                        ["scsi0"] = $"{diskStorage.Name}:vm-{id}-disk-0,size={DiskSizeGB}G", [IsoDevice(0)] = $"{TargetISOStorageDeviceName}:iso/{IsoFileName},media=cdrom"
                    };
                    var virtualMachine = new EstateVirtualMachine { Id = id, Name = DisplayName, MemoryMb = RamSizeMb, ProcessorCount = CpuCount * sockets };
                    var scsi = new EstateVmScsiController { Id = "scsi" };
                    scsi.Drives.Add(new EstateVmDrive { Id = "scsi0", VirtualHardDiskPath = diskPath });
                    var ide = new EstateVmScsiController { Id = "ide" };
                    ide.Drives.Add(new EstateVmDrive { Id = IsoDevice(0), IsDvd = true, IsoPath = isoPath });
                    virtualMachine.ScsiControllers.Add(scsi);
                    virtualMachine.ScsiControllers.Add(ide);
                    machine.VirtualMachines.Add(virtualMachine);
                }
            });
            return new ProxmoxTaskResult { State = ResultState.Success, UPId = upid };
        }

        /// <summary>The name of the ISO device of that index: ide2, ide3, ide0, ide1.</summary>
        internal static string IsoDevice(int index)
        {
            if (index < 0 || index > 3)
                throw new ArgumentOutOfRangeException(nameof(index), index, "A virtual machine has four IDE devices.");
            return "ide" + (index + 2) % 4;
        }
    }

    /// <summary>
    /// Puts the ISO image <see cref="IsoName"/> of the storage <see cref="StorageDevice"/> in the
    /// ISO device <see cref="Index"/> (0 the first) of the virtual machine.
    /// </summary>
    public class ProxmoxAttachVMIsoDevice : RemoteAction<RemoteActionResult>
    {
        public string VirtualMachineId { get; set; }

        public string StorageDevice { get; set; }

        public string IsoName { get; set; }

        public int Index { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = ProxmoxRules.Connect(ComputerName, Credential);
            lock (machine.Sync)
            {
                var virtualMachine = ProxmoxRules.VirtualMachine(machine, VirtualMachineId);
                var path = ProxmoxRules.ContentPath(ProxmoxRules.Storage(machine, StorageDevice, "iso"), "iso", IsoName);
                if (!machine.FileExists(path))
                    throw new InvalidOperationException($"volume '{StorageDevice}:iso/{IsoName}' does not exist");
                var ide = virtualMachine.ScsiControllers.First(c => c.Id == "ide");
                var device = CreateProxmoxVirtualMachine.IsoDevice(Index);
                var drive = ide.Drives.FirstOrDefault(d => d.Id == device);
                if (drive == null)
                    ide.Drives.Add(drive = new EstateVmDrive { Id = device, IsDvd = true });
                drive.IsoPath = path;
                EstateProxmoxNode.Of(machine).VmConfigs[virtualMachine.Id][device] = $"{StorageDevice}:iso/{IsoName},media=cdrom";
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Empties the ISO devices of the virtual machine.
    /// </summary>
    public class ProxmoxUnmountIsoImages : RemoteAction<RemoteActionResult>
    {
        public string VirtualMachineId { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = ProxmoxRules.Connect(ComputerName, Credential);
            lock (machine.Sync)
            {
                var virtualMachine = ProxmoxRules.VirtualMachine(machine, VirtualMachineId);
                foreach (var drive in virtualMachine.ScsiControllers.SelectMany(c => c.Drives).Where(d => d.IsDvd))
                {
                    drive.IsoPath = null;
                    EstateProxmoxNode.Of(machine).VmConfigs[virtualMachine.Id][drive.Id] = "none,media=cdrom";
                }
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Gives the virtual machine the disks of the node named by their /dev/disk/by-id links (the
    /// keys of <see cref="StorageDeviceIds"/>), each on the next SCSI slot with the serial number
    /// it maps to, which the guest sees; the SCSI controller becomes <see cref="ScsiHardware"/>.
    /// </summary>
    public class ProxmoxAssignStorage : RemoteAction<RemoteActionResult>
    {
        public string VirtualMachineId { get; set; }

        public Dictionary<string, string> StorageDeviceIds { get; set; }

        public string ScsiHardware { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = ProxmoxRules.Connect(ComputerName, Credential);
            lock (machine.Sync)
            {
                var virtualMachine = ProxmoxRules.VirtualMachine(machine, VirtualMachineId);
                var config = EstateProxmoxNode.Of(machine).VmConfigs[virtualMachine.Id];
                var scsi = virtualMachine.ScsiControllers.First(c => c.Id == "scsi");
                foreach (var pair in StorageDeviceIds ?? new Dictionary<string, string>())
                {
                    var disk = ProxmoxRules.AvailableDisks(machine).FirstOrDefault(d => ProxmoxRules.IdLink(d) == pair.Key)
                        ?? throw new InvalidOperationException($"unable to use device '{pair.Key}': not a free disk of node {machine.Name}");
                    var slot = Enumerable.Range(1, 30).First(n => !config.ContainsKey("scsi" + n));
                    config["scsi" + slot] = $"{pair.Key},serial={pair.Value}";
                    scsi.Drives.Add(new EstateVmDrive
                    {
                        Id = "scsi" + slot, Address = slot,
                        PassthroughDisk = new EstateDisk
                        {
                            Size = disk.Size, PartitionStyle = disk.PartitionStyle, FriendlyName = "QEMU HARDDISK", SerialNumber = pair.Value, UniqueId = disk.UniqueId, BusType = "SAS"
                        }
                    });
                }
                config["scsihw"] = ScsiHardware;
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Gives the virtual machine a network device for each entry of <see cref="NetworkMapping"/>
    /// (index to settings such as model=virtio,bridge=vmbr1,queues=4): net&lt;index&gt; on the
    /// bridge named, with the MAC address given (macaddr=) or a new one.
    /// </summary>
    public class ProxmoxAttachVmNetworks : RemoteAction<RemoteActionResult>
    {
        public string VirtualMachineId { get; set; }

        public Dictionary<int, string> NetworkMapping { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = ProxmoxRules.Connect(ComputerName, Credential);
            lock (machine.Sync)
            {
                var virtualMachine = ProxmoxRules.VirtualMachine(machine, VirtualMachineId);
                var config = EstateProxmoxNode.Of(machine).VmConfigs[virtualMachine.Id];
                foreach (var pair in NetworkMapping ?? new Dictionary<int, string>())
                {
                    var settings = pair.Value.Split(',').Select(s => s.Split('=', 2)).ToDictionary(s => s[0].Trim(), s => s.Length > 1 ? s[1].Trim() : string.Empty, StringComparer.OrdinalIgnoreCase);
                    settings.TryGetValue("bridge", out var bridge);
                    if (ProxmoxRules.Interface(machine, bridge)?.Type != "bridge")
                        throw new InvalidOperationException($"bridge '{bridge}' does not exist");
                    var name = "net" + pair.Key;
                    var mac = settings.TryGetValue("macaddr", out var given) ? HypervRules.Digits(given) : ProxmoxRules.NextMacAddress();
                    virtualMachine.EthernetPorts.RemoveAll(p => p.Id == name);
                    virtualMachine.EthernetPorts.Add(new EstateVmEthernetPort { Id = name, Name = name, MacAddress = mac, StaticMacAddress = true });
                    settings.TryGetValue("model", out var model);
                    var rest = settings.Where(s => s.Key != "model" && s.Key != "macaddr").Select(s => s.Key + "=" + s.Value);
                    config[name] = string.Join(",", new[] { (model ?? "virtio") + "=" + Colons(mac) }.Concat(rest));
                }
            }
            return new RemoteActionResult { State = ResultState.Success };
        }

        internal static string Colons(string digits) => string.Join(":", Enumerable.Range(0, 6).Select(i => digits.Substring(i * 2, 2)));
    }

    /// <summary>
    /// The MAC addresses of the virtual machine's network devices, by device (net0...), as pairs
    /// joined by '-'.
    /// </summary>
    public class ProxmoxQueryMacAddressResult : RemoteActionResult
    {
        public Dictionary<string, string> MacAddressDict { get; set; }
    }

    /// <summary>
    /// Reads the MAC addresses of the virtual machine's network devices.
    /// </summary>
    public class ProxmoxQueryMacAddress : RemoteAction<ProxmoxQueryMacAddressResult>
    {
        public string VirtualMachineId { get; set; }

        public override ProxmoxQueryMacAddressResult Execute()
        {
            var machine = ProxmoxRules.Connect(ComputerName, Credential);
            lock (machine.Sync)
            {
                var virtualMachine = ProxmoxRules.VirtualMachine(machine, VirtualMachineId);
                return new ProxmoxQueryMacAddressResult
                {
                    State = ResultState.Success,
                    MacAddressDict = virtualMachine.EthernetPorts.ToDictionary(p => p.Id, p => ProxmoxAttachVmNetworks.Colons(p.MacAddress).Replace(':', '-'))
                };
            }
        }
    }

    /// <summary>
    /// Starts the virtual machine by a task, which fails when a network device's bridge is not
    /// up in the node's running network, an ISO image is gone, or it cannot start (it runs, the
    /// node lacks memory). A guest installs from an answer ISO in an ISO device and becomes a
    /// machine of the estate, as on a Hyper-V host.
    /// </summary>
    public class ProxmoxStartVirtualMachine : RemoteAction<ProxmoxTaskResult>
    {
        public string VirtualMachineId { get; set; }

        public override ProxmoxTaskResult Execute()
        {
            var machine = ProxmoxRules.Connect(ComputerName, Credential);
            var virtualMachine = ProxmoxRules.VirtualMachine(machine, VirtualMachineId);
            var upid = ProxmoxRules.RunTask(machine, "qmstart", virtualMachine.Id, () =>
            {
                lock (machine.Sync)
                {
                    var config = EstateProxmoxNode.Of(machine).VmConfigs[virtualMachine.Id];
                    foreach (var port in virtualMachine.EthernetPorts)
                    {
                        var bridge = config[port.Id].Split(',').Select(s => s.Split('=', 2)).Where(s => s[0] == "bridge").Select(s => s[1]).FirstOrDefault();
                        var found = ProxmoxRules.Interface(machine, bridge);
                        if (found == null || !found.Applied || !found.Active)
                            throw new InvalidOperationException($"bridge '{bridge}' does not exist");
                    }
                    var missing = virtualMachine.ScsiControllers.SelectMany(c => c.Drives).FirstOrDefault(d => d.IsDvd && d.IsoPath != null && !machine.FileExists(d.IsoPath));
                    if (missing != null)
                        throw new InvalidOperationException($"volume '{missing.IsoPath}' does not exist");
                }
                HypervRules.Start(machine, virtualMachine.Id);
            });
            return new ProxmoxTaskResult { State = ResultState.Success, UPId = upid };
        }
    }

    /// <summary>
    /// Stops the virtual machine at once by a task; its guest stops answering.
    /// </summary>
    public class ProxmoxStopVirtualMachine : RemoteAction<ProxmoxTaskResult>
    {
        public string VirtualMachineId { get; set; }

        public override ProxmoxTaskResult Execute()
        {
            var machine = ProxmoxRules.Connect(ComputerName, Credential);
            var virtualMachine = ProxmoxRules.VirtualMachine(machine, VirtualMachineId);
            var upid = ProxmoxRules.RunTask(machine, "qmstop", virtualMachine.Id, () => HypervRules.TurnOff(machine, virtualMachine.Id));
            return new ProxmoxTaskResult { State = ResultState.Success, UPId = upid };
        }
    }

    /// <summary>
    /// How a task ended: Success with exit status OK, else Failed with the task's error.
    /// </summary>
    public class ProxmoxQueryTaskStatusResult : RemoteActionResult
    {
        public string ExitStatus { get; set; }
    }

    /// <summary>
    /// Waits for the task <see cref="TaskId"/> (a UPID, which names its node) to end, looking
    /// every <see cref="IntervalInSeconds"/>, and tells how it ended.
    /// </summary>
    public class ProxmoxQueryTaskStatus : RemoteAction<ProxmoxQueryTaskStatusResult>
    {
        public string TaskId { get; set; }

        public int IntervalInSeconds { get; set; }

        public override ProxmoxQueryTaskStatusResult Execute()
        {
            var task = ProxmoxRules.Task(TaskId);
            while (task.Running)
                Thread.Sleep(TimeSpan.FromSeconds(Math.Max(1, IntervalInSeconds)));
            return new ProxmoxQueryTaskStatusResult { State = StateOf(task.ExitStatus == "OK"), ExitStatus = task.ExitStatus };
        }
    }

    /// <summary>
    /// What the node ComputerName has for guests: its processors, and the memory its running
    /// virtual machines leave, in bytes.
    /// </summary>
    public class proxmoxCPUandRAMprerequisiteResult : RemoteActionResult
    {
        public int ActualCpuCount { get; set; }

        public long ActualUsableRamSize { get; set; }
    }

    /// <summary>
    /// Reads the processors and free memory of the node ComputerName.
    /// </summary>
    public class proxmoxCPUandRAMprerequisite : RemoteAction<proxmoxCPUandRAMprerequisiteResult>
    {
        public override proxmoxCPUandRAMprerequisiteResult Execute()
        {
            var machine = ProxmoxRules.Connect(ComputerName, Credential);
            lock (machine.Sync)
            {
                var inUse = machine.VirtualMachines.Where(v => v.State == EstateVirtualMachineState.Running).Sum(v => v.MemoryMb) << 20;
                return new proxmoxCPUandRAMprerequisiteResult
                {
                    State = ResultState.Success,
                    ActualCpuCount = machine.CpuCount,
                    ActualUsableRamSize = Math.Max(0, machine.MemoryBytes - inUse)
                };
            }
        }
    }
}
