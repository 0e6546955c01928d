// Stand-in: the actions library's checks of a failover cluster's storage and file server roles,
// and of shares, on the in-memory estate. Each says whether the matching install action can run.
using System;
using System.Linq;
using System.Net;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.Validation
{
    /// <summary>
    /// Whether the disk <see cref="ClusterDiskId"/> (its SCSI unique id) can be clustered: every
    /// node of this machine's cluster sees it, or it is a cluster disk already.
    /// </summary>
    public class ClusterAvailableDiskPrerequisite : RemoteAction<RemoteActionResult>
    {
        public string ClusterDiskId { get; set; }

        public override RemoteActionResult Execute()
        {
            return new RemoteActionResult { State = StateOf(ClusterStorageRules.IsAvailableOrClustered(Connect().Cluster, ClusterDiskId)) };
        }
    }

    /// <summary>
    /// Whether the disk <see cref="ClusterDiskId"/> can be added to the cluster (as
    /// ClusterAvailableDiskPrerequisite).
    /// </summary>
    public class ClusterDiskPrerequisite : RemoteAction<RemoteActionResult>
    {
        public string ClusterDiskId { get; set; }

        public override RemoteActionResult Execute()
        {
            return new RemoteActionResult { State = StateOf(ClusterStorageRules.IsAvailableOrClustered(Connect().Cluster, ClusterDiskId)) };
        }
    }

    /// <summary>
    /// Whether the cluster can be brought online: this machine is a node of one.
    /// </summary>
    public class ClusterOnlinePrerequisite : RemoteAction<RemoteActionResult>
    {
        public override RemoteActionResult Execute()
        {
            return new RemoteActionResult { State = StateOf(Connect().Cluster != null) };
        }
    }

    /// <summary>
    /// Whether the cluster disk <see cref="ClusterDiskId"/> can be the quorum witness: it is in
    /// Available Storage, or the witness already.
    /// </summary>
    public class ClusterWitnessDiskPrerequisite : RemoteAction<RemoteActionResult>
    {
        public string ClusterDiskId { get; set; }

        public override RemoteActionResult Execute()
        {
            var cluster = Connect().Cluster;
            var disk = cluster?.FindDisk(ClusterDiskId);
            var passed = disk != null && (disk.Id == cluster.WitnessDiskId || disk.OwnerGroup == EstateClusterDisk.AvailableStorage);
            return new RemoteActionResult { State = StateOf(passed) };
        }
    }

    /// <summary>
    /// Whether the virtual disk <see cref="DiskId"/> is online: in the server group of the
    /// EvveVex server of ComputerName, a server holding it runs; otherwise, a disk of ComputerName
    /// of that serial number or SCSI unique id is seen and online.
    /// </summary>
    public class VirtualDiskOnlinePrerequisite : RemoteAction<RemoteActionResult>
    {
        public string DiskId { get; set; }

        public override RemoteActionResult Execute()
        {
            if (Estate.Current.Find(ComputerName)?.EvveVex.Server != null)
            {
                var group = ExecutiveRules.Connect(ComputerName, Credential).Group;
                lock (group.Sync)
                {
                    var virtualDisk = group.VirtualDisks.FirstOrDefault(d => d.Id.Equals(DiskId ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                    if (virtualDisk != null)
                        return new RemoteActionResult { State = StateOf(ExecutiveRules.IsOnline(group, virtualDisk)) };
                }
            }
            var disk = Connect().FindDisk(DiskId);
            return new RemoteActionResult { State = StateOf(disk != null && disk.IsOnline) };
        }
    }

    /// <summary>
    /// Whether a clustered file server <see cref="Name"/> can be made: this machine is a cluster
    /// node, no other kind of role has the name, and no machine of the estate has one of the
    /// addresses. A file server of that name already there passes.
    /// </summary>
    public class ClusterFileServerPrerequisite : RemoteAction<RemoteActionResult>
    {
        public string Name { get; set; }

        public IPAddress[] AddressList { get; set; }

        public override RemoteActionResult Execute()
        {
            var cluster = Connect().Cluster;
            return new RemoteActionResult { State = StateOf(ClusterStorageRules.CanAddRole(cluster, Name, ClusterGroupType.FileServer, AddressList)) };
        }
    }

    /// <summary>
    /// Whether a scale-out file server <see cref="Name"/> can be made (as ClusterFileServerPrerequisite).
    /// </summary>
    public class ClusterScaleOutFileServerPrerequisite : RemoteAction<RemoteActionResult>
    {
        public string Name { get; set; }

        public override RemoteActionResult Execute()
        {
            var cluster = Connect().Cluster;
            return new RemoteActionResult { State = StateOf(ClusterStorageRules.CanAddRole(cluster, Name, ClusterGroupType.ScaleOutFileServer, null)) };
        }
    }

    /// <summary>
    /// Whether the cluster disk <see cref="ClusterDiskId"/> can be given to the role
    /// <see cref="ClusterRoleName"/>: both exist and the disk is in Available Storage or that role.
    /// </summary>
    public class ClusterRoleDiskPrerequisite : RemoteAction<RemoteActionResult>
    {
        public string ClusterDiskId { get; set; }

        public string ClusterRoleName { get; set; }

        public override RemoteActionResult Execute()
        {
            var cluster = Connect().Cluster;
            var disk = cluster?.FindDisk(ClusterDiskId);
            var role = cluster?.FindGroup(ClusterRoleName);
            var passed = disk != null && role != null
                && (disk.OwnerGroup == EstateClusterDisk.AvailableStorage || role.Name.Equals(disk.OwnerGroup, StringComparison.OrdinalIgnoreCase));
            return new RemoteActionResult { State = StateOf(passed) };
        }
    }

    /// <summary>
    /// Whether an SMB share <see cref="Name"/> of <see cref="Path"/> can be made on ComputerName:
    /// the path is there and the name is free or already shares that path.
    /// </summary>
    public class SmbSharePrerequisite : RemoteAction<RemoteActionResult>
    {
        public string Name { get; set; }

        public string Path { get; set; }

        public override RemoteActionResult Execute()
        {
            return new RemoteActionResult { State = StateOf(ClusterStorageRules.CanShare(Connect(), Name, Path, EstateShareKind.Smb)) };
        }
    }

    /// <summary>
    /// Whether an NFS share <see cref="Name"/> of <see cref="Path"/> can be made (as SmbSharePrerequisite).
    /// </summary>
    public class NfsSharePrerequisite : RemoteAction<RemoteActionResult>
    {
        public string Name { get; set; }

        public string Path { get; set; }

        public override RemoteActionResult Execute()
        {
            return new RemoteActionResult { State = StateOf(ClusterStorageRules.CanShare(Connect(), Name, Path, EstateShareKind.Nfs)) };
        }
    }
}
