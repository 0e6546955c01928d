// Stand-in: the actions library's checks of the physical disks and disk pools of EvveVex servers
// (disks online, pools made or possible, reclaim done, space left), on the in-memory estate.
using System;
using System.Collections.Generic;
using System.Linq;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.Validation
{
    /// <summary>
    /// Whether each server of the group of ComputerName named <see cref="ServerName"/> (all when
    /// empty) runs and sees the physical disks of its machine online (its boot disk and the
    /// group's virtual disks aside).
    /// </summary>
    public class DiskOnlinePrerequisite : RemoteAction<RemoteActionResult>
    {
        public string ServerName { get; set; }

        public override RemoteActionResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            var group = session.Group;
            lock (group.Sync)
            {
                var servers = ExecutiveRules.Match(group, ServerName);
                var passed = servers.Count > 0 && servers.All(s =>
                {
                    var machine = s.Machine;
                    if (!s.IsRunning || machine == null || !machine.IsReachable)
                        return false;
                    lock (machine.Sync)
                    {
                        return machine.Disks.Where(d => !d.IsBoot && !group.VirtualDisks.Any(v => v.Id.Equals(d.SerialNumber ?? string.Empty, StringComparison.OrdinalIgnoreCase)))
                            .All(d => d.IsOnline);
                    }
                });
                return new RemoteActionResult { State = StateOf(passed) };
            }
        }
    }

    /// <summary>
    /// Whether a pool can be made.
    /// </summary>
    public class PoolResult : RemoteActionResult
    {
    }

    /// <summary>
    /// Whether each server of the group of ComputerName named <see cref="ServerName"/> (all when
    /// empty) has a disk pool or disks to make one of (see PoolInstallAction).
    /// </summary>
    public class PoolPrerequisite : RemoteAction<PoolResult>
    {
        public string ServerName { get; set; }

        public override PoolResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            lock (session.Group.Sync)
            {
                var servers = ExecutiveRules.Match(session.Group, ServerName);
                var passed = servers.Count > 0 && servers.All(s => s.Pools.Count > 0 || ExecutiveRules.PoolableDisks(s).Count > 0);
                return new PoolResult { State = StateOf(passed) };
            }
        }
    }

    /// <summary>
    /// Whether each server of the group of ComputerName named <see cref="ServerName"/> (all when
    /// empty) has a disk pool and none of its pools is still reclaiming space.
    /// </summary>
    public class PoolReclaimPrerequisite : RemoteAction<RemoteActionResult>
    {
        public string ServerName { get; set; }

        public override RemoteActionResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            lock (session.Group.Sync)
            {
                var servers = ExecutiveRules.Match(session.Group, ServerName);
                var passed = servers.Count > 0 && servers.All(s => s.Pools.Count > 0 && s.Pools.All(p => !p.Reclaiming));
                return new RemoteActionResult { State = StateOf(passed) };
            }
        }
    }

    /// <summary>
    /// The pools short of space.
    /// </summary>
    public class PoolAvailableSpaceResult : RemoteActionResult
    {
        /// <summary>The pools short of space, as "server host\pool name".</summary>
        public List<string> UnhealthyPools { get; set; }
    }

    /// <summary>
    /// Whether no pool of the group of ComputerName has reached its warning threshold (the
    /// percent of its capacity allocated).
    /// </summary>
    public class PoolAvailableSpacePrerequisite : RemoteAction<PoolAvailableSpaceResult>
    {
        public override PoolAvailableSpaceResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            lock (session.Group.Sync)
            {
                var unhealthy = session.Group.Servers.SelectMany(s => s.Pools
                        .Where(p => p.Capacity <= 0 || p.Allocated * 100m >= p.Capacity * (decimal)p.WarningThreshold)
                        .Select(p => ExecutiveRules.HostName(s) + "\\" + p.Name))
                    .ToList();
                return new PoolAvailableSpaceResult { State = StateOf(unhealthy.Count == 0), UnhealthyPools = unhealthy };
            }
        }
    }
}
