// Stand-in: the actions library's view of the local failover cluster (ClusterContext, its group
// types and the network proxy), read from the in-memory estate.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions
{
    /// <summary>
    /// The kind of a cluster role (group).
    /// </summary>
    public enum ClusterGroupType
    {
        Cluster,
        AvailableStorage,
        FileServer,
        ScaleOutFileServer,
        VirtualMachine
    }

    /// <summary>
    /// A snapshot of the failover cluster this machine is a node of: its nodes, roles and shared volumes.
    /// </summary>
    public class ClusterContext
    {
        private ClusterContext()
        {
        }

        public ClusterNode[] Nodes { get; private set; }

        public ClusterGroup[] Groups { get; private set; }

        public ClusterSharedVolume[] SharedVolumes { get; private set; }

        /// <summary>
        /// The cluster of this machine, or null when this machine is in no cluster (or not in the estate).
        /// </summary>
        public static ClusterContext Get()
        {
            var cluster = Estate.Current.Find(null)?.Cluster;
            if (cluster == null)
                return null;
            lock (cluster.Sync)
            {
                return new ClusterContext
                {
                    Nodes = cluster.Nodes.Select(n => new ClusterNode { Name = n }).ToArray(),
                    Groups = cluster.Groups.Select(g => new ClusterGroup { Name = g.Name, Type = g.Type }).ToArray(),
                    SharedVolumes = cluster.Disks.Where(d => d.IsSharedVolume).Select(d => new ClusterSharedVolume
                    {
                        Id = d.Id,
                        Name = d.SharedVolumeName,
                        Partitions = new[] { new ClusterSharedVolumePartition { Name = d.SharedVolumePath } }
                    }).ToArray()
                };
            }
        }

        /// <summary>A node of the cluster.</summary>
        public class ClusterNode
        {
            public string Name { get; set; }
        }

        /// <summary>A role of the cluster.</summary>
        public class ClusterGroup
        {
            public string Name { get; set; }

            public ClusterGroupType Type { get; set; }
        }

        /// <summary>A cluster shared volume, by the id of its disk resource.</summary>
        public class ClusterSharedVolume
        {
            public string Id { get; set; }

            public string Name { get; set; }

            public ClusterSharedVolumePartition[] Partitions { get; set; }
        }

        /// <summary>A partition of a shared volume, named by its mount path.</summary>
        public class ClusterSharedVolumePartition
        {
            public string Name { get; set; }
        }
    }

    /// <summary>
    /// Finds the networks that machines share, to build a cluster on.
    /// </summary>
    public class ClusterNetworkProxy
    {
        /// <summary>
        /// The IPv4 subnets (as 10.0.0.0/24) that every one of <paramref name="nodes"/> has an
        /// adapter up in with a static address, in the order of the first node's adapters. The
        /// machines are reached with the caller's account.
        /// </summary>
        public string[] GetNetwork(string[] nodes)
        {
            List<string> common = null;
            foreach (var node in nodes)
            {
                var machine = Estate.Current.Connect(node, null);
                List<string> subnets;
                lock (machine.Sync)
                {
                    subnets = machine.NetworkAdapters.Where(a => a.IsUp && !a.IsFibreChannel && !a.DhcpEnabled)
                        .SelectMany(a => a.Addresses.Zip(a.SubnetMasks, Subnet)).Where(s => s != null).Distinct().ToList();
                }
                common = common == null ? subnets : common.Where(subnets.Contains).ToList();
            }
            return (common ?? new List<string>()).ToArray();
        }

        private static string Subnet(IPAddress address, IPAddress mask)
        {
            if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                return null;
            var a = address.GetAddressBytes();
            var m = mask.GetAddressBytes();
            var network = new IPAddress(a.Select((b, i) => (byte)(b & m[i])).ToArray());
            var prefix = m.Sum(b => Convert.ToString(b, 2).Count(c => c == '1'));
            return $"{network}/{prefix}";
        }
    }
}
