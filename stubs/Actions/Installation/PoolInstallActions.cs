// Stand-in: the actions library's preparation of the physical disks of EvveVex servers and the
// disk pools and virtual disk templates made of them, on the in-memory estate.
using System;
using System.Collections.Generic;
using System.Linq;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.Installation
{
    /// <summary>
    /// The physical disks of each server (by its host name): all of them, those that can be
    /// pooled, and those whose partition style was changed.
    /// </summary>
    public class DiskPartitionStyleInstallResult : RemoteActionResult
    {
        /// <summary>Every disk but the boot disk, by serial number (or number).</summary>
        public Dictionary<string, List<string>> AllDiskData { get; set; }

        /// <summary>The disks that can be pooled.</summary>
        public Dictionary<string, List<string>> ValidDiskData { get; set; }

        /// <summary>The disks that can be pooled and were made GPT (from raw or MBR).</summary>
        public Dictionary<string, List<string>> ConvertedDiskData { get; set; }
    }

    /// <summary>
    /// Prepares the physical disks of the server <see cref="ServerName"/> (every server when
    /// empty) of the group of ComputerName for pooling: each disk that can be pooled (see
    /// ExecutiveRules.PoolableDisks) and is raw or MBR becomes GPT. Failed when no server has the
    /// name or one cannot be reached.
    /// </summary>
    public class DiskPartitionStyleInstallAction : RemoteAction<DiskPartitionStyleInstallResult>
    {
        public string ServerName { get; set; }

        public override DiskPartitionStyleInstallResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            var result = new DiskPartitionStyleInstallResult
            {
                AllDiskData = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase),
                ValidDiskData = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase),
                ConvertedDiskData = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase)
            };
            lock (session.Group.Sync)
            {
                var servers = ExecutiveRules.Match(session.Group, ServerName);
                if (servers.Count == 0 || servers.Any(s => s.Machine?.IsReachable != true))
                {
                    result.State = ResultState.Failed;
                    return result;
                }
                foreach (var server in servers)
                {
                    var machine = server.Machine;
                    var host = ExecutiveRules.HostName(server);
                    var valid = ExecutiveRules.PoolableDisks(server);
                    lock (machine.Sync)
                    {
                        string Id(EstateDisk d) => d.SerialNumber ?? d.Number.ToString();
                        result.AllDiskData[host] = machine.Disks.Where(d => !d.IsBoot).Select(Id).ToList();
                        result.ValidDiskData[host] = valid.Select(Id).ToList();
                        var converted = valid.Where(d => d.PartitionStyle != EstatePartitionStyle.Gpt).ToList();
                        foreach (var disk in converted)
                            disk.PartitionStyle = EstatePartitionStyle.Gpt;
                        result.ConvertedDiskData[host] = converted.Select(Id).ToList();
                    }
                }
            }
            result.State = ResultState.Success;
            return result;
        }
    }

    /// <summary>
    /// Whether the pool was made.
    /// </summary>
    public class PoolInstallResult : RemoteActionResult
    {
    }

    /// <summary>
    /// Makes a disk pool ("Disk pool 1", tier 1, 128 MB allocation unit) of all the disks that can
    /// be pooled on the server <see cref="ServerName"/> (every server when empty) of the group of
    /// ComputerName. A server with a pool already is left; Failed when no server has the name or
    /// one has neither a pool nor a disk to pool.
    /// </summary>
    public class PoolInstallAction : RemoteAction<PoolInstallResult>
    {
        public string ServerName { get; set; }

        public override PoolInstallResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            lock (session.Group.Sync)
            {
                var servers = ExecutiveRules.Match(session.Group, ServerName);
                var passed = servers.Count > 0;
                foreach (var server in servers.Where(s => s.Pools.Count == 0))
                {
                    var disks = ExecutiveRules.PoolableDisks(server);
                    if (disks.Count == 0)
                    {
                        passed = false;
                        continue;
                    }
                    var pool = new EstatePool { Name = "Disk pool 1", Capacity = disks.Sum(d => d.Size) };
                    foreach (var disk in disks)
                        pool.Disks[disk.SerialNumber] = 1;
                    server.Pools.Add(pool);
                }
                return new PoolInstallResult { State = StateOf(passed) };
            }
        }
    }

    /// <summary>
    /// Makes the disk pool named <see cref="ServerName"/> on the server of that name in the group
    /// of ComputerName, of the disks of <see cref="PhysicalDiskSerialIdTierMap"/> (serial number
    /// to tier; every disk that can be pooled, at tier 1, when empty) with <see cref="MaxTier"/>
    /// tiers and a storage allocation unit of <see cref="SAU"/> MB. A pool of that name there
    /// already is left; Failed when there is no such server, a disk cannot be pooled, a tier is
    /// not within 1 to MaxTier (at most 15), or the unit is not a power of two from 1 to 1024.
    /// </summary>
    public class PoolInstallExAction : RemoteAction<RemoteActionResult>
    {
        public string ServerName { get; set; }

        public int MaxTier { get; set; }

        public uint SAU { get; set; }

        public Dictionary<string, int> PhysicalDiskSerialIdTierMap { get; set; }

        public override RemoteActionResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            lock (session.Group.Sync)
            {
                var server = ExecutiveRules.Match(session.Group, ServerName).FirstOrDefault();
                if (server == null || string.IsNullOrWhiteSpace(ServerName))
                    return new RemoteActionResult { State = ResultState.Failed };
                if (server.Pools.Any(p => p.Name.Equals(ServerName, StringComparison.OrdinalIgnoreCase)))
                    return new RemoteActionResult { State = ResultState.Success };
                var poolable = ExecutiveRules.PoolableDisks(server);
                var map = PhysicalDiskSerialIdTierMap != null && PhysicalDiskSerialIdTierMap.Count > 0
                    ? PhysicalDiskSerialIdTierMap
                    : poolable.ToDictionary(d => d.SerialNumber, d => 1);
                var disks = map.Keys.Select(k => poolable.FirstOrDefault(d => d.SerialNumber.Equals(k, StringComparison.OrdinalIgnoreCase))).ToList();
                if (map.Count == 0 || disks.Any(d => d == null) || MaxTier < 1 || MaxTier > 15
                    || map.Values.Any(t => t < 1 || t > MaxTier) || SAU < 1 || SAU > 1024 || (SAU & (SAU - 1)) != 0)
                    return new RemoteActionResult { State = ResultState.Failed };
                var pool = new EstatePool { Name = ServerName, MaxTier = MaxTier, Sau = SAU, Capacity = disks.Sum(d => d.Size) };
                foreach (var pair in map)
                    pool.Disks[pair.Key] = pair.Value;
                server.Pools.Add(pool);
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Makes a virtual disk template ("Template &lt;host&gt;") on the pool of the server
    /// <see cref="ServerId"/> of the group of ComputerName (once); Failed when the group has no
    /// such server or it has no pool.
    /// </summary>
    public class TemplateInstallAction : RemoteAction<RemoteActionResult>
    {
        public string ServerId { get; set; }

        public override RemoteActionResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            lock (session.Group.Sync)
            {
                var server = ExecutiveRules.FindServer(session.Group, ServerId);
                if (server == null || server.Pools.Count == 0)
                    return new RemoteActionResult { State = ResultState.Failed };
                var name = "Template " + ExecutiveRules.HostName(server).Split('.')[0];
                if (!session.Group.Templates.Contains(name, StringComparer.OrdinalIgnoreCase))
                    session.Group.Templates.Add(name);
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }
}
