// Stand-in: the actions library's virtual disks of an EvveVex server group (make one, mirror it,
// serve it to hosts and, over their loopback, to its servers, find it on a machine), on the
// in-memory estate. A host sees a disk served to it once it is logged in to a server holding it.
using System;
using System.Linq;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.Installation
{
    /// <summary>
    /// The virtual disk made: its id, SCSI device id and the hosts of the servers holding it.
    /// </summary>
    public class DiskInstallResult : RemoteActionResult
    {
        public string DiskId { get; set; }

        public string ScsiDeviceIdString { get; set; }

        /// <summary>The full host names of the servers holding a copy (the cluster nodes that may own the disk).</summary>
        public string[] PossibleOwners { get; set; }
    }

    /// <summary>
    /// Makes the virtual disk <see cref="Name"/> of <see cref="Size"/> in the group of
    /// ComputerName on the server <see cref="ServerName"/>, or, with no server named, mirrored on
    /// the first two running servers with a pool. A disk of that name and size there already is
    /// given back; Failed when it has another size, the name is empty, the size is not above
    /// zero or no server can hold it.
    /// </summary>
    public class DiskInstallAction : RemoteAction<DiskInstallResult>
    {
        public string Name { get; set; }

        public DataSize Size { get; set; }

        public string ServerName { get; set; }

        public override DiskInstallResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            var group = session.Group;
            lock (group.Sync)
            {
                if (string.IsNullOrWhiteSpace(Name) || Size == null || Size.Bytes <= 0)
                    return new DiskInstallResult { State = ResultState.Failed };
                var disk = group.VirtualDisks.FirstOrDefault(d => d.Name.Equals(Name, StringComparison.OrdinalIgnoreCase));
                if (disk == null)
                {
                    var servers = ExecutiveRules.PlaceDisk(group, ServerName);
                    if (servers.Count == 0)
                        return new DiskInstallResult { State = ResultState.Failed };
                    disk = new EstateVirtualDisk { Name = Name, Size = Size.Bytes, ScsiDeviceId = "6" + Guid.NewGuid().ToString("N").Substring(1).ToUpperInvariant() };
                    disk.ServerIds.AddRange(servers.Select(s => s.Id));
                    group.VirtualDisks.Add(disk);
                }
                else if (disk.Size != Size.Bytes)
                    return new DiskInstallResult { State = ResultState.Failed };
                return new DiskInstallResult
                {
                    State = ResultState.Success,
                    DiskId = disk.Id,
                    ScsiDeviceIdString = disk.ScsiDeviceId,
                    PossibleOwners = group.Servers.Where(s => disk.ServerIds.Contains(s.Id)).Select(ExecutiveRules.HostName).ToArray()
                };
            }
        }
    }

    /// <summary>
    /// Adds a mirror of the virtual disk <see cref="DiskId"/> on the server <see cref="ServerId"/>
    /// of the group of ComputerName (at most three copies); a server holding a copy already is
    /// left. Failed when the group has not both, or the server does not run or has no pool.
    /// </summary>
    public class DiskAddMirrorInstallAction : RemoteAction<RemoteActionResult>
    {
        public string DiskId { get; set; }

        public string ServerId { get; set; }

        public override RemoteActionResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            var group = session.Group;
            lock (group.Sync)
            {
                var disk = group.VirtualDisks.FirstOrDefault(d => d.Id.Equals(DiskId ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                var server = ExecutiveRules.FindServer(group, ServerId);
                if (disk == null || server == null)
                    return new RemoteActionResult { State = ResultState.Failed };
                if (disk.ServerIds.Contains(server.Id))
                    return new RemoteActionResult { State = ResultState.Success };
                if (disk.ServerIds.Count >= 3 || !server.IsRunning || server.Pools.Count == 0)
                    return new RemoteActionResult { State = ResultState.Failed };
                disk.ServerIds.Add(server.Id);
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Whether the disk was served.
    /// </summary>
    public class DiskAssignInstallResult : RemoteActionResult
    {
    }

    /// <summary>
    /// Serves the virtual disk <see cref="DiskId"/> of the group of ComputerName to the host
    /// <see cref="HostId"/>; the host's machine sees it when logged in to a server holding it.
    /// Failed when the group has not both.
    /// </summary>
    public class DiskAssignInstallAction : RemoteAction<DiskAssignInstallResult>
    {
        public string DiskId { get; set; }

        public string HostId { get; set; }

        public override DiskAssignInstallResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            var group = session.Group;
            lock (group.Sync)
            {
                var disk = group.VirtualDisks.FirstOrDefault(d => d.Id.Equals(DiskId ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                var client = ExecutiveRules.FindClient(group, HostId);
                if (disk == null || client == null)
                    return new DiskAssignInstallResult { State = ResultState.Failed };
                disk.ServedTo.Add(client.Id);
                var machine = ExecutiveRules.FindMachine(client.Name);
                var holder = group.Servers.FirstOrDefault(s => disk.ServerIds.Contains(s.Id) && ExecutiveRules.IsConnected(client, s));
                if (machine != null && holder != null)
                    ExecutiveRules.Present(disk, machine, client.Ports.Any(p => p.StartsWith("iqn.", StringComparison.OrdinalIgnoreCase)) ? "iSCSI" : "Fibre Channel");
            }
            return new DiskAssignInstallResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Finds the virtual disk <see cref="VirtualDiskId"/> among the disks of ComputerName (by its
    /// serial number); Failed when the machine does not see it.
    /// </summary>
    public class DiskDiscoverIndexInstallAction : RemoteAction<RemoteActionResult>
    {
        public string VirtualDiskId { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                var seen = !string.IsNullOrEmpty(VirtualDiskId) && machine.Disks.Any(d => VirtualDiskId.Equals(d.SerialNumber, StringComparison.OrdinalIgnoreCase));
                return new RemoteActionResult { State = StateOf(seen) };
            }
        }
    }

    /// <summary>
    /// What serving a virtual disk over a loopback gives.
    /// </summary>
    public interface IDiskAssignLoopInstallResult : IRemoteActionResult
    {
    }

    /// <summary>
    /// Serves the virtual disk <see cref="DiskId"/> to the server <see cref="ServerName"/> (every
    /// server with a copy when empty) over its loopback, so that the server's own machine sees it.
    /// </summary>
    public interface IDiskAssignLoopInstallAction<out T> where T : IDiskAssignLoopInstallResult
    {
        string ComputerName { get; set; }

        string DiskId { get; set; }

        string ServerName { get; set; }

        T Execute();
    }

    /// <summary>
    /// Whether the disk was served over the iSCSI loopback.
    /// </summary>
    public class DiskiSCSIAssignLoopInstallResult : RemoteActionResult, IDiskAssignLoopInstallResult
    {
    }

    /// <summary>
    /// Serves the virtual disk <see cref="DiskId"/> of the group of ComputerName to the server
    /// <see cref="ServerName"/> (every server with a copy when empty) over its iSCSI loopback; its
    /// machine sees the disk. Failed when there is no such disk, a server named holds no copy or
    /// has no loopback set up (see PortLoopInstallAction).
    /// </summary>
    public class DiskiSCSIAssignLoopInstallAction : RemoteAction<DiskiSCSIAssignLoopInstallResult>, IDiskAssignLoopInstallAction<DiskiSCSIAssignLoopInstallResult>
    {
        public string DiskId { get; set; }

        public string ServerName { get; set; }

        public override DiskiSCSIAssignLoopInstallResult Execute()
        {
            return new DiskiSCSIAssignLoopInstallResult { State = StateOf(LoopServing.Serve(ComputerName, Credential, DiskId, ServerName, false)) };
        }
    }

    /// <summary>
    /// Whether the disk was served over the null port.
    /// </summary>
    public class DiskNullPortAssignLoopInstallResult : RemoteActionResult, IDiskAssignLoopInstallResult
    {
    }

    /// <summary>
    /// Serves the virtual disk <see cref="DiskId"/> of the group of ComputerName to the server
    /// <see cref="ServerName"/> (every server with a copy when empty) over its null port; its
    /// machine sees the disk. Failed when there is no such disk, a server named holds no copy or
    /// runs a build without the null port.
    /// </summary>
    public class DiskNullPortAssignLoopInstallAction : RemoteAction<DiskNullPortAssignLoopInstallResult>, IDiskAssignLoopInstallAction<DiskNullPortAssignLoopInstallResult>
    {
        public string DiskId { get; set; }

        public string ServerName { get; set; }

        public override DiskNullPortAssignLoopInstallResult Execute()
        {
            return new DiskNullPortAssignLoopInstallResult { State = StateOf(LoopServing.Serve(ComputerName, Credential, DiskId, ServerName, true)) };
        }
    }
}

namespace EvveVex.SmartDeployment.Stubs.Estate
{
    using System.Net;

    /// <summary>
    /// Serves a virtual disk to its servers over their loopback.
    /// </summary>
    internal static class LoopServing
    {
        /// <summary>
        /// Serves the disk to the servers named (all holding a copy when empty) over their null
        /// port or iSCSI loopback and shows it to their machines; false when a server cannot.
        /// </summary>
        public static bool Serve(string computerName, NetworkCredential credential, string diskId, string serverName, bool nullPort)
        {
            var session = ExecutiveRules.Connect(computerName, credential);
            var group = session.Group;
            lock (group.Sync)
            {
                var disk = group.VirtualDisks.FirstOrDefault(d => d.Id.Equals(diskId ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                var targets = disk == null ? null : ExecutiveRules.LoopTargets(group, disk, serverName);
                if (targets == null || targets.Count == 0 || targets.Any(s => !disk.ServedTo.Contains(s.Id) && !ExecutiveRules.CanLoop(s, nullPort)))
                    return false;
                foreach (var server in targets)
                {
                    disk.ServedTo.Add(server.Id);
                    var machine = server.Machine;
                    if (machine != null)
                        ExecutiveRules.Present(disk, machine, nullPort ? "SCSI" : "iSCSI");
                }
            }
            return true;
        }
    }
}
