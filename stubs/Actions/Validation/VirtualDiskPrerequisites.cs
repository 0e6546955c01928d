// Stand-in: the actions library's checks of the virtual disks of an EvveVex server group (a disk
// of a name, serving it to its servers over their loopback, mirror health, replications), on the
// in-memory estate.
using System;
using System.Collections.Generic;
using System.Linq;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.Validation
{
    /// <summary>
    /// The virtual disk of the name, if there is one.
    /// </summary>
    public class DiskResult : RemoteActionResult
    {
        /// <summary>The id of the group's virtual disk of that name; null when there is none.</summary>
        public string DiskId { get; set; }
    }

    /// <summary>
    /// Whether the virtual disk <see cref="Name"/> of <see cref="Size"/> can be made in the group
    /// of ComputerName on the server <see cref="ServerName"/> (see DiskInstallAction), or is there
    /// with that size; reports the id of a disk of that name.
    /// </summary>
    public class DiskPrerequisite : RemoteAction<DiskResult>
    {
        public string Name { get; set; }

        public DataSize Size { get; set; }

        public string ServerName { get; set; }

        public override DiskResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            var group = session.Group;
            lock (group.Sync)
            {
                var existing = group.VirtualDisks.FirstOrDefault(d => d.Name.Equals(Name ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                    return new DiskResult { State = StateOf(Size != null && existing.Size == Size.Bytes), DiskId = existing.Id };
                var passed = !string.IsNullOrWhiteSpace(Name) && Size != null && Size.Bytes > 0 && ExecutiveRules.PlaceDisk(group, ServerName).Count > 0;
                return new DiskResult { State = StateOf(passed) };
            }
        }
    }

    /// <summary>
    /// What a check of serving a virtual disk over a loopback gives.
    /// </summary>
    public interface IDiskAssignLoopResult : IRemoteActionResult
    {
    }

    /// <summary>
    /// A check of serving the virtual disk <see cref="DiskId"/> to the server
    /// <see cref="ServerName"/> (every server with a copy when empty) over its loopback.
    /// </summary>
    public interface IDiskAssignLoopPrerequisite<out T> where T : IDiskAssignLoopResult
    {
        string ComputerName { get; set; }

        string DiskId { get; set; }

        string ServerName { get; set; }

        T Execute();
    }

    /// <summary>
    /// Whether the disk can be served over the iSCSI loopback.
    /// </summary>
    public class DiskiSCSIAssignLoopResult : RemoteActionResult, IDiskAssignLoopResult
    {
    }

    /// <summary>
    /// Whether the virtual disk <see cref="DiskId"/> can be served to its servers over their iSCSI
    /// loopback (each has it set up), or is.
    /// </summary>
    public class DiskiSCSIAssignLoopPrerequisite : RemoteAction<DiskiSCSIAssignLoopResult>, IDiskAssignLoopPrerequisite<DiskiSCSIAssignLoopResult>
    {
        public string DiskId { get; set; }

        public string ServerName { get; set; }

        public override DiskiSCSIAssignLoopResult Execute()
        {
            return new DiskiSCSIAssignLoopResult { State = StateOf(AssignLoopRules.CanServe(ComputerName, Credential, DiskId, ServerName, false)) };
        }
    }

    /// <summary>
    /// Whether the disk can be served over the null port.
    /// </summary>
    public class DiskNullPortAssignLoopResult : RemoteActionResult, IDiskAssignLoopResult
    {
    }

    /// <summary>
    /// Whether the virtual disk <see cref="DiskId"/> can be served to its servers over their null
    /// port (each runs a build that has one), or is.
    /// </summary>
    public class DiskNullPortAssignLoopPrerequisite : RemoteAction<DiskNullPortAssignLoopResult>, IDiskAssignLoopPrerequisite<DiskNullPortAssignLoopResult>
    {
        public string DiskId { get; set; }

        public string ServerName { get; set; }

        public override DiskNullPortAssignLoopResult Execute()
        {
            return new DiskNullPortAssignLoopResult { State = StateOf(AssignLoopRules.CanServe(ComputerName, Credential, DiskId, ServerName, true)) };
        }
    }

    /// <summary>
    /// The mirrored virtual disks that are not up to date.
    /// </summary>
    public class MirroredDiskHealthResult : RemoteActionResult
    {
        public List<string> UnhealthyDisks { get; set; }
    }

    /// <summary>
    /// Whether every mirrored virtual disk of the group of ComputerName is up to date: each
    /// server holding a copy runs.
    /// </summary>
    public class MirroredDiskHealthPrerequisite : RemoteAction<MirroredDiskHealthResult>
    {
        public override MirroredDiskHealthResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            var group = session.Group;
            lock (group.Sync)
            {
                var unhealthy = group.VirtualDisks.Where(d => d.ServerIds.Count > 1 && !ExecutiveRules.IsHealthy(group, d)).Select(d => d.Name).ToList();
                return new MirroredDiskHealthResult { State = StateOf(unhealthy.Count == 0), UnhealthyDisks = unhealthy };
            }
        }

        /// <summary>
        /// Checks until the result has <paramref name="state"/> or <paramref name="timeout"/> has
        /// passed, and gives the last result.
        /// </summary>
        public MirroredDiskHealthResult WaitResultState(ResultState state, TimeSpan timeout) => ExecutiveRules.Wait(Execute, state, timeout);
    }

    /// <summary>
    /// The replications still copying.
    /// </summary>
    public class ReplicationInitializationResult : RemoteActionResult
    {
        public List<string> UnhealthyReplication { get; set; }
    }

    /// <summary>
    /// Whether no replication of the group of ComputerName is still making its initial copy:
    /// Timeout while one is (the caller asks again), Success otherwise.
    /// </summary>
    public class ReplicationInitializationPrerequisite : RemoteAction<ReplicationInitializationResult>
    {
        public override ReplicationInitializationResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            lock (session.Group.Sync)
            {
                var initializing = session.Group.Replications.Where(r => r.Initializing).Select(r => r.Name).ToList();
                return new ReplicationInitializationResult
                {
                    State = initializing.Count == 0 ? ResultState.Success : ResultState.Timeout,
                    UnhealthyReplication = initializing
                };
            }
        }
    }

    /// <summary>
    /// Whether every replication of the group of ComputerName runs both ways (none is one-directional).
    /// </summary>
    public class OneDirectionalReplicationPrerequisite : RemoteAction<RemoteActionResult>
    {
        public override RemoteActionResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            lock (session.Group.Sync)
            {
                return new RemoteActionResult { State = StateOf(session.Group.Replications.All(r => r.Bidirectional)) };
            }
        }
    }
}

namespace EvveVex.SmartDeployment.Stubs.Estate
{
    using System.Net;

    /// <summary>
    /// The rule the loopback serving checks share.
    /// </summary>
    internal static class AssignLoopRules
    {
        /// <summary>
        /// Whether the virtual disk can be served to the servers named (all holding a copy when
        /// empty) over their null port or iSCSI loopback, or is served to each already.
        /// </summary>
        public static bool CanServe(string computerName, NetworkCredential credential, string diskId, string serverName, bool nullPort)
        {
            var session = ExecutiveRules.Connect(computerName, credential);
            var group = session.Group;
            lock (group.Sync)
            {
                var disk = group.VirtualDisks.FirstOrDefault(d => d.Id.Equals(diskId ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                var targets = disk == null ? null : ExecutiveRules.LoopTargets(group, disk, serverName);
                return targets != null && targets.Count > 0
                    && targets.All(s => disk.ServedTo.Contains(s.Id) || ExecutiveRules.CanLoop(s, nullPort));
            }
        }
    }
}
