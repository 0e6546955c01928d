// Stand-in: a failover cluster of estate machines, with its roles, disks and shared volumes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using EvveVex.SmartDeployment.Actions;

namespace EvveVex.SmartDeployment.Stubs.Estate
{
    /// <summary>
    /// A failover cluster: its nodes (estate machine names), roles (groups), disks, shared volumes,
    /// networks and witness. Lock <see cref="Sync"/> around changes.
    /// </summary>
    public class EstateCluster
    {
        public EstateCluster(string name, string domain)
        {
            Name = name;
            Domain = domain ?? string.Empty;
        }

        public object Sync { get; } = new object();

        public string Name { get; set; }

        public string Domain { get; set; }

        /// <summary>Names of the node machines.</summary>
        public List<string> Nodes { get; } = new List<string>();

        public List<IPAddress> Addresses { get; } = new List<IPAddress>();

        public List<EstateClusterGroup> Groups { get; } = new List<EstateClusterGroup>();

        public List<EstateClusterDisk> Disks { get; } = new List<EstateClusterDisk>();

        public List<EstateClusterNetwork> Networks { get; } = new List<EstateClusterNetwork>();

        /// <summary>Whether cluster shared volumes are enabled.</summary>
        public bool SharedVolumesEnabled { get; set; }

        /// <summary>The id of the disk used as quorum witness, or null.</summary>
        public string WitnessDiskId { get; set; }

        /// <summary>The cluster disk of that id or name; null if none.</summary>
        public EstateClusterDisk FindDisk(string id)
        {
            lock (Sync)
            {
                return Disks.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(d.DiskUniqueId, id, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(d.Name, id, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>The role of that name; null if none.</summary>
        public EstateClusterGroup FindGroup(string name)
        {
            lock (Sync)
            {
                return Groups.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>The estate machines of the nodes that are in the estate.</summary>
        public IList<EstateMachine> NodeMachines()
        {
            lock (Sync)
            {
                return Nodes.Select(n => Estate.Current.Find(n)).Where(m => m != null).ToList();
            }
        }

        /// <summary>Whether the machine name is one of the nodes (host name or full name).</summary>
        public bool HasNode(string name)
        {
            lock (Sync)
            {
                var host = (name ?? string.Empty).Split('.')[0];
                return Nodes.Any(n => n.Split('.')[0].Equals(host, StringComparison.OrdinalIgnoreCase));
            }
        }
    }

    /// <summary>
    /// A cluster role (group) and the node that owns it.
    /// </summary>
    public class EstateClusterGroup
    {
        public string Name { get; set; }

        public ClusterGroupType Type { get; set; }

        public string OwnerNode { get; set; }

        public bool IsOnline { get; set; } = true;

        public List<IPAddress> Addresses { get; } = new List<IPAddress>();
    }

    /// <summary>
    /// A physical disk resource of the cluster: in Available Storage, given to a role, the witness,
    /// or a cluster shared volume.
    /// </summary>
    public class EstateClusterDisk
    {
        /// <summary>The resource id (a GUID in text).</summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();

        /// <summary>The resource name ("Cluster Disk 1").</summary>
        public string Name { get; set; }

        /// <summary>The SCSI unique id of the disk on the nodes.</summary>
        public string DiskUniqueId { get; set; }

        /// <summary>The role the disk belongs to; "Available Storage" while unassigned.</summary>
        public string OwnerGroup { get; set; } = EstateClusterDisk.AvailableStorage;

        public bool IsOnline { get; set; } = true;

        /// <summary>Nodes that may own the disk; empty for all nodes.</summary>
        public List<string> PossibleOwners { get; } = new List<string>();

        /// <summary>Whether the disk is a cluster shared volume.</summary>
        public bool IsSharedVolume { get; set; }

        /// <summary>The shared volume's name ("Cluster Disk 1" until renamed).</summary>
        public string SharedVolumeName { get; set; }

        /// <summary>The shared volume's mount path (C:\ClusterStorage\Volume1).</summary>
        public string SharedVolumePath { get; set; }

        public const string AvailableStorage = "Available Storage";
    }

    /// <summary>
    /// A network the cluster uses, by its address and mask.
    /// </summary>
    public class EstateClusterNetwork
    {
        public string Name { get; set; }

        public IPAddress Address { get; set; }

        public IPAddress AddressMask { get; set; }

        /// <summary>Whether clients reach the cluster over it (ClusterAndClient), not only the nodes.</summary>
        public bool AllowsClients { get; set; } = true;
    }
}
