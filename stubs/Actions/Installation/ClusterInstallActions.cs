// Stand-in: the actions library's changes to a failover cluster (form it, add nodes, shared volumes,
// disks, virtual machine roles), made on the in-memory estate.
using System;
using System.Linq;
using System.Net;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.Installation
{
    /// <summary>
    /// Forms the cluster <see cref="Name"/> of <see cref="NodeList"/> with the static addresses
    /// of <see cref="AddressList"/> (Any: an address from DHCP, none given). Failed when the
    /// cluster cannot be formed (see ClusterPrerequisite); a cluster of that name and nodes that
    /// is already there is left as it is. Networks of <see cref="IgnoreNetworkList"/> (as
    /// 10.0.0.0/24) are not used by the cluster.
    /// </summary>
    public class ClusterInstallAction : RemoteAction<RemoteActionResult>
    {
        public string Name { get; set; }

        public string[] NodeList { get; set; }

        public IPAddress[] AddressList { get; set; }

        public string[] IgnoreNetworkList { get; set; }

        public override RemoteActionResult Execute()
        {
            Connect();
            var nodes = NodeList ?? new string[0];
            if (!ClusterRules.CanForm(Name, nodes, AddressList, Credential))
                return new RemoteActionResult { State = ResultState.Failed };
            if (nodes.Select(n => Estate.Current.Find(n).Cluster).Any(c => c != null))
                return new RemoteActionResult { State = StateOf(nodes.All(n => Estate.Current.Find(n).Cluster != null)) };

            var first = Estate.Current.Find(nodes[0]);
            var cluster = Estate.Current.AddCluster(Name, first.Domain, nodes);
            lock (cluster.Sync)
            {
                cluster.Addresses.AddRange((AddressList ?? new IPAddress[0]).Where(a => !a.Equals(IPAddress.Any)));
                var ignored = IgnoreNetworkList ?? new string[0];
                var number = 1;
                foreach (var subnet in new ClusterNetworkProxy().GetNetwork(nodes).Where(s => !ignored.Contains(s, StringComparer.OrdinalIgnoreCase)))
                {
                    var parts = subnet.Split('/');
                    cluster.Networks.Add(new EstateClusterNetwork
                    {
                        Name = "Cluster Network " + number++,
                        Address = IPAddress.Parse(parts[0]),
                        AddressMask = PrefixToMask(int.Parse(parts[1]))
                    });
                }
                cluster.Groups.Add(new EstateClusterGroup { Name = "Cluster Group", Type = ClusterGroupType.Cluster, OwnerNode = first.Name });
                cluster.Groups.Add(new EstateClusterGroup { Name = EstateClusterDisk.AvailableStorage, Type = ClusterGroupType.AvailableStorage, OwnerNode = first.Name });
            }
            return new RemoteActionResult { State = ResultState.Success };
        }

        private static IPAddress PrefixToMask(int prefix)
        {
            var bits = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
            return new IPAddress(new[] { (byte)(bits >> 24), (byte)(bits >> 16), (byte)(bits >> 8), (byte)bits });
        }
    }

    /// <summary>
    /// Adds the machine <see cref="Name"/> as a node to the cluster reached through
    /// <see cref="ClusterName"/> (the cluster's name or one of its nodes). Failed when the cluster
    /// is not found or the machine cannot join (see ClusterNodePrerequisite).
    /// </summary>
    public class ClusterNodeInstallAction : RemoteAction<RemoteActionResult>
    {
        public string ClusterName { get; set; }

        public string Name { get; set; }

        public override RemoteActionResult Execute()
        {
            var cluster = Estate.Current.Clusters.FirstOrDefault(c => c.Name.Equals(ClusterName, StringComparison.OrdinalIgnoreCase))
                ?? Estate.Current.Connect(ClusterName, Credential).Cluster;
            var node = Estate.Current.Connect(Name, Credential);
            lock (node.Sync)
            {
                if (cluster == null || !node.Features.Contains(ClusterRules.Feature) || (node.Cluster != null && node.Cluster != cluster))
                    return new RemoteActionResult { State = ResultState.Failed };
                if (node.Cluster == null)
                {
                    lock (cluster.Sync)
                    {
                        cluster.Nodes.Add(node.Name);
                    }
                    node.Cluster = cluster;
                }
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Enables cluster shared volumes on the cluster of this machine; throws
    /// InvalidOperationException when it is in no cluster.
    /// </summary>
    public class ClusterEnableSharedVolumesInstallAction : RemoteAction<RemoteActionResult>
    {
        public override RemoteActionResult Execute()
        {
            var cluster = ConnectCluster();
            lock (cluster.Sync)
            {
                cluster.SharedVolumesEnabled = true;
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Makes the cluster disk <see cref="ClusterDiskId"/> a shared volume, mounted at the next
    /// free C:\ClusterStorage\VolumeN. Failed when shared volumes are not enabled or the disk is
    /// missing or given to a role.
    /// </summary>
    public class ClusterSharedVolumeInstallAction : RemoteAction<RemoteActionResult>
    {
        public string ClusterDiskId { get; set; }

        public override RemoteActionResult Execute()
        {
            var cluster = ConnectCluster();
            lock (cluster.Sync)
            {
                var disk = cluster.FindDisk(ClusterDiskId);
                if (disk == null || !cluster.SharedVolumesEnabled)
                    return new RemoteActionResult { State = ResultState.Failed };
                if (disk.IsSharedVolume)
                    return new RemoteActionResult { State = ResultState.Success };
                if (disk.OwnerGroup != EstateClusterDisk.AvailableStorage)
                    return new RemoteActionResult { State = ResultState.Failed };
                var number = 1;
                while (cluster.Disks.Any(d => d.IsSharedVolume && d.SharedVolumePath.Equals(@"C:\ClusterStorage\Volume" + number, StringComparison.OrdinalIgnoreCase)))
                    number++;
                disk.IsSharedVolume = true;
                disk.OwnerGroup = null;
                disk.SharedVolumeName = disk.Name;
                disk.SharedVolumePath = @"C:\ClusterStorage\Volume" + number;
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Renames the cluster disk resource <see cref="ClusterDiskId"/>; Failed when there is none.
    /// </summary>
    public class ClusterDiskRenameInstallAction : RemoteAction<RemoteActionResult>
    {
        public string ClusterDiskId { get; set; }

        public string Name { get; set; }

        public override RemoteActionResult Execute()
        {
            var cluster = ConnectCluster();
            lock (cluster.Sync)
            {
                var disk = cluster.FindDisk(ClusterDiskId);
                if (disk == null || string.IsNullOrWhiteSpace(Name))
                    return new RemoteActionResult { State = ResultState.Failed };
                disk.Name = Name;
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Renames the shared volume of the cluster disk <see cref="ClusterDiskId"/> and its mount
    /// folder (C:\ClusterStorage\&lt;Name&gt;); Failed when the disk is not a shared volume or
    /// another volume has that name.
    /// </summary>
    public class ClusterSharedVolumeRenameInstallAction : RemoteAction<RemoteActionResult>
    {
        public string ClusterDiskId { get; set; }

        public string Name { get; set; }

        public override RemoteActionResult Execute()
        {
            var cluster = ConnectCluster();
            lock (cluster.Sync)
            {
                var disk = cluster.FindDisk(ClusterDiskId);
                var path = @"C:\ClusterStorage\" + Name;
                if (disk == null || !disk.IsSharedVolume || string.IsNullOrWhiteSpace(Name)
                    || cluster.Disks.Any(d => d != disk && d.IsSharedVolume && d.SharedVolumePath.Equals(path, StringComparison.OrdinalIgnoreCase)))
                    return new RemoteActionResult { State = ResultState.Failed };
                disk.SharedVolumeName = Name;
                disk.SharedVolumePath = path;
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// What creating a virtual machine gives: its id.
    /// </summary>
    public class VirtualMachineInstallResult : RemoteActionResult
    {
        public string VirtualMachineId { get; set; }
    }

    /// <summary>
    /// Creates the Hyper-V virtual machine <see cref="Name"/> with its files under
    /// <see cref="DataRoot"/>; Failed when it cannot be created (see VirtualMachinePrerequisite).
    /// </summary>
    public class VirtualMachineInstallAction : RemoteAction<VirtualMachineInstallResult>
    {
        public string Name { get; set; }

        public string DataRoot { get; set; }

        /// <summary>The generation subtype, e.g. Microsoft:Hyper-V:SubType:2.</summary>
        public string SubType { get; set; }

        public override VirtualMachineInstallResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                if (!machine.Features.Contains("Hyper-V") || string.IsNullOrWhiteSpace(Name)
                    || machine.VirtualMachines.Any(v => v.Name.Equals(Name, StringComparison.OrdinalIgnoreCase))
                    || !ClusterRules.PathExists(machine, DataRoot))
                    return new VirtualMachineInstallResult { State = ResultState.Failed };
                var virtualMachine = new EstateVirtualMachine { Name = Name, DataRoot = DataRoot, SubType = SubType };
                machine.VirtualMachines.Add(virtualMachine);
                return new VirtualMachineInstallResult { State = ResultState.Success, VirtualMachineId = virtualMachine.Id };
            }
        }
    }

    /// <summary>
    /// Makes the virtual machine <see cref="VirtualMachineId"/> of this machine a role of its
    /// cluster, named <see cref="VirtualMachineName"/>; Failed when the machine is in no cluster or
    /// has no such virtual machine.
    /// </summary>
    public class ClusterVirtualMachineInstallAction : RemoteAction<RemoteActionResult>
    {
        public string VirtualMachineId { get; set; }

        public string VirtualMachineName { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                var cluster = machine.Cluster;
                var virtualMachine = machine.VirtualMachines.FirstOrDefault(v => v.Id.Equals(VirtualMachineId ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                if (cluster == null || virtualMachine == null)
                    return new RemoteActionResult { State = ResultState.Failed };
                lock (cluster.Sync)
                {
                    if (cluster.FindGroup(VirtualMachineName) == null)
                        cluster.Groups.Add(new EstateClusterGroup { Name = VirtualMachineName, Type = ClusterGroupType.VirtualMachine, OwnerNode = machine.Name });
                }
                virtualMachine.IsClustered = true;
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }
}
