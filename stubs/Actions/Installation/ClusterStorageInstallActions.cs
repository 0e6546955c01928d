// Stand-in: the actions library's changes to a failover cluster's storage and file server roles,
// and to shares, made on the in-memory estate.
using System;
using System.Linq;
using System.Net;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.Installation
{
    /// <summary>
    /// Adds the disk of SCSI unique id <see cref="ClusterDiskId"/> to the cluster of this
    /// machine as a disk resource of that id, named Cluster Disk N, in Available Storage; Failed
    /// when not every node sees it. A disk already clustered is left as it is.
    /// </summary>
    public class ClusterDiskInstallAction : RemoteAction<RemoteActionResult>
    {
        public string ClusterDiskId { get; set; }

        public override RemoteActionResult Execute()
        {
            var cluster = ConnectCluster();
            if (!ClusterStorageRules.IsAvailableOrClustered(cluster, ClusterDiskId))
                return new RemoteActionResult { State = ResultState.Failed };
            lock (cluster.Sync)
            {
                if (cluster.FindDisk(ClusterDiskId) == null)
                {
                    var number = 1;
                    while (cluster.Disks.Any(d => d.Name == "Cluster Disk " + number))
                        number++;
                    cluster.Disks.Add(new EstateClusterDisk { Id = ClusterDiskId, DiskUniqueId = ClusterDiskId, Name = "Cluster Disk " + number });
                }
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Moves the Available Storage group of this machine's cluster to the node <see cref="NodeName"/>;
    /// Failed when that is not a node.
    /// </summary>
    public class MoveAvailableStorageInstallAction : RemoteAction<RemoteActionResult>
    {
        public string NodeName { get; set; }

        public override RemoteActionResult Execute()
        {
            var cluster = ConnectCluster();
            lock (cluster.Sync)
            {
                var group = cluster.Groups.FirstOrDefault(g => g.Type == ClusterGroupType.AvailableStorage);
                if (group == null || !cluster.HasNode(NodeName))
                    return new RemoteActionResult { State = ResultState.Failed };
                group.OwnerNode = cluster.Nodes.First(n => n.Split('.')[0].Equals(NodeName.Split('.')[0], StringComparison.OrdinalIgnoreCase));
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Sets the nodes that may own the cluster disk <see cref="ClusterDiskId"/>; Failed when the
    /// disk is missing or one of the owners is not a node.
    /// </summary>
    public class ConfigurePossibleOwnersInstallAction : RemoteAction<RemoteActionResult>
    {
        public string ClusterDiskId { get; set; }

        public string[] PossibleOwners { get; set; }

        public override RemoteActionResult Execute()
        {
            var cluster = ConnectCluster();
            lock (cluster.Sync)
            {
                var disk = cluster.FindDisk(ClusterDiskId);
                var owners = PossibleOwners ?? new string[0];
                if (disk == null || !owners.All(cluster.HasNode))
                    return new RemoteActionResult { State = ResultState.Failed };
                disk.PossibleOwners.Clear();
                disk.PossibleOwners.AddRange(owners);
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Brings every role and disk of this machine's cluster online.
    /// </summary>
    public class ClusterOnlineInstallAction : RemoteAction<RemoteActionResult>
    {
        public override RemoteActionResult Execute()
        {
            var cluster = ConnectCluster();
            lock (cluster.Sync)
            {
                cluster.Groups.ForEach(g => g.IsOnline = true);
                cluster.Disks.ForEach(d => d.IsOnline = true);
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Makes the cluster disk <see cref="ClusterDiskId"/> the quorum witness (it leaves Available
    /// Storage for the cluster group); Failed when it cannot be (see ClusterWitnessDiskPrerequisite).
    /// </summary>
    public class ClusterWitnessDiskInstallAction : RemoteAction<RemoteActionResult>
    {
        public string ClusterDiskId { get; set; }

        public override RemoteActionResult Execute()
        {
            var cluster = ConnectCluster();
            lock (cluster.Sync)
            {
                var disk = cluster.FindDisk(ClusterDiskId);
                if (disk == null || (disk.Id != cluster.WitnessDiskId && disk.OwnerGroup != EstateClusterDisk.AvailableStorage))
                    return new RemoteActionResult { State = ResultState.Failed };
                disk.OwnerGroup = cluster.Groups.FirstOrDefault(g => g.Type == ClusterGroupType.Cluster)?.Name ?? "Cluster Group";
                cluster.WitnessDiskId = disk.Id;
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Makes the clustered file server <see cref="Name"/> with the static addresses of
    /// <see cref="AddressList"/>, owned by this machine; Failed when it cannot be made (see
    /// ClusterFileServerPrerequisite). Networks of <see cref="IgnoreNetworkList"/> get no address.
    /// </summary>
    public class ClusterFileServerInstallAction : RemoteAction<RemoteActionResult>
    {
        public string Name { get; set; }

        public IPAddress[] AddressList { get; set; }

        public string[] IgnoreNetworkList { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            return new RemoteActionResult { State = StateOf(ClusterRoleChanges.Add(machine, Name, ClusterGroupType.FileServer, AddressList)) };
        }
    }

    /// <summary>
    /// Makes the scale-out file server <see cref="Name"/>, owned by this machine; Failed when it
    /// cannot be made.
    /// </summary>
    public class ClusterScaleOutFileServerInstallAction : RemoteAction<RemoteActionResult>
    {
        public string Name { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            return new RemoteActionResult { State = StateOf(ClusterRoleChanges.Add(machine, Name, ClusterGroupType.ScaleOutFileServer, null)) };
        }
    }

    /// <summary>
    /// Gives the cluster disk <see cref="ClusterDiskId"/> to the role <see cref="ClusterRoleName"/>;
    /// Failed when it cannot be given (see ClusterRoleDiskPrerequisite).
    /// </summary>
    public class ClusterRoleDiskInstallAction : RemoteAction<RemoteActionResult>
    {
        public string ClusterDiskId { get; set; }

        public string ClusterRoleName { get; set; }

        public override RemoteActionResult Execute()
        {
            var cluster = ConnectCluster();
            lock (cluster.Sync)
            {
                var disk = cluster.FindDisk(ClusterDiskId);
                var role = cluster.FindGroup(ClusterRoleName);
                if (disk == null || role == null
                    || (disk.OwnerGroup != EstateClusterDisk.AvailableStorage && !role.Name.Equals(disk.OwnerGroup, StringComparison.OrdinalIgnoreCase)))
                    return new RemoteActionResult { State = ResultState.Failed };
                disk.OwnerGroup = role.Name;
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Shares <see cref="Path"/> over SMB as <see cref="Name"/> on ComputerName (scoped to the
    /// cluster's file server role that owns the path's disk, if any); Failed when it cannot be
    /// shared (see SmbSharePrerequisite).
    /// </summary>
    public class SmbShareInstallAction : RemoteAction<RemoteActionResult>
    {
        public string Name { get; set; }

        public string Path { get; set; }

        /// <summary>Whether Everyone may write, not only read.</summary>
        public bool EveryoneWrite { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            return new RemoteActionResult { State = StateOf(ClusterRoleChanges.Share(machine, Name, Path, EstateShareKind.Smb, EveryoneWrite ? "Everyone: Change" : "Everyone: Read")) };
        }
    }

    /// <summary>
    /// Shares <see cref="Path"/> over NFS as <see cref="Name"/> (as SmbShareInstallAction).
    /// </summary>
    public class NfsShareInstallAction : RemoteAction<RemoteActionResult>
    {
        public string Name { get; set; }

        public string Path { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            return new RemoteActionResult { State = StateOf(ClusterRoleChanges.Share(machine, Name, Path, EstateShareKind.Nfs, null)) };
        }
    }
}
