// Stand-in: the rules of the in-memory estate that several actions share (forming a cluster, the
// paths, disks and roles a cluster can use, shares, the install folders of products, adapters).
using System;
using System.Linq;
using System.Net;
using EvveVex.SmartDeployment.Actions;

namespace EvveVex.SmartDeployment.Stubs.Estate
{
    /// <summary>
    /// The checks that the cluster prerequisites and install actions share.
    /// </summary>
    public static class ClusterRules
    {
        /// <summary>The Windows feature a cluster node needs.</summary>
        public const string Feature = "Failover-Clustering";

        /// <summary>
        /// Whether a cluster <paramref name="name"/> of <paramref name="nodes"/> can be formed or
        /// already is.
        /// </summary>
        public static bool CanForm(string name, string[] nodes, IPAddress[] addresses, NetworkCredential credential)
        {
            if (string.IsNullOrWhiteSpace(name) || nodes.Length == 0)
                return false;
            foreach (var node in nodes)
            {
                var machine = Estate.Current.Find(node);
                if (machine == null || !machine.IsReachable || !machine.Features.Contains(Feature))
                    return false;
                if (machine.Cluster != null && !machine.Cluster.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            var taken = Estate.Current.Machines.Where(m => !nodes.Any(n => Estate.Current.Find(n) == m))
                .SelectMany(m => m.NetworkAdapters.SelectMany(a => a.Addresses)).ToList();
            return (addresses ?? new IPAddress[0]).Where(a => !a.Equals(IPAddress.Any)).All(a => !taken.Contains(a));
        }

        /// <summary>
        /// Whether a path is a folder or file of the machine, or a share path of its cluster
        /// (\\role\share\...) or a shared volume path.
        /// </summary>
        public static bool PathExists(EstateMachine machine, string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            if (machine.FileExists(path) || machine.DirectoryExists(path))
                return true;
            if (path.Length >= 2 && path[1] == ':')
                return machine.Disks.SelectMany(d => d.Partitions).Any(p => char.ToUpperInvariant(p.DriveLetter) == char.ToUpperInvariant(path[0]));
            var cluster = machine.Cluster;
            if (cluster == null)
                return machine.Shares.Any(s => ShareCovers(s, path));
            lock (cluster.Sync)
            {
                if (cluster.Disks.Any(d => d.IsSharedVolume && path.StartsWith(d.SharedVolumePath, StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
            return cluster.Nodes.Select(n => Estate.Current.Find(n)).Where(m => m != null)
                .SelectMany(m => m.Shares).Any(s => ShareCovers(s, path));
        }

        private static bool ShareCovers(EstateShare share, string path)
        {
            var unc = path.Replace('/', '\\').TrimStart('\\').Split('\\');
            return unc.Length >= 2 && unc[1].Equals(share.Name, StringComparison.OrdinalIgnoreCase)
                && (share.ScopeName == null || unc[0].Split('.')[0].Equals(share.ScopeName, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// The rules that the storage and share checks and install actions share.
    /// </summary>
    public static class ClusterStorageRules
    {
        /// <summary>Whether every node sees a disk of that unique id, or the cluster has it already.</summary>
        public static bool IsAvailableOrClustered(EstateCluster cluster, string diskId)
        {
            if (cluster == null || string.IsNullOrEmpty(diskId))
                return false;
            if (cluster.FindDisk(diskId) != null)
                return true;
            var nodes = cluster.NodeMachines();
            return nodes.Count > 0 && nodes.All(m => m.FindDisk(diskId) != null);
        }

        /// <summary>Whether a role of that name and kind can be added (or is there).</summary>
        public static bool CanAddRole(EstateCluster cluster, string name, ClusterGroupType type, IPAddress[] addresses)
        {
            if (cluster == null || string.IsNullOrWhiteSpace(name))
                return false;
            var existing = cluster.FindGroup(name);
            if (existing != null)
                return existing.Type == type;
            var taken = Estate.Current.Machines.SelectMany(m => m.NetworkAdapters.SelectMany(a => a.Addresses))
                .Concat(cluster.Addresses).Concat(cluster.Groups.SelectMany(g => g.Addresses)).ToList();
            return (addresses ?? new IPAddress[0]).Where(a => !a.Equals(IPAddress.Any)).All(a => !taken.Contains(a));
        }

        /// <summary>Whether a share of that name and path can be made (or is there).</summary>
        public static bool CanShare(EstateMachine machine, string name, string path, EstateShareKind kind)
        {
            lock (machine.Sync)
            {
                if (string.IsNullOrWhiteSpace(name) || !ClusterRules.PathExists(machine, path))
                    return false;
                var existing = machine.Shares.FirstOrDefault(s => s.Kind == kind && s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                return existing == null || string.Equals(EstateMachine.NormalizePath(existing.Path), EstateMachine.NormalizePath(path), StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>
    /// Adds cluster roles and shares.
    /// </summary>
    public static class ClusterRoleChanges
    {
        public static bool Add(EstateMachine machine, string name, ClusterGroupType type, IPAddress[] addresses)
        {
            var cluster = machine.Cluster;
            if (cluster == null)
                return false;
            lock (cluster.Sync)
            {
                if (!ClusterStorageRules.CanAddRole(cluster, name, type, addresses))
                    return false;
                if (cluster.FindGroup(name) == null)
                {
                    var group = new EstateClusterGroup { Name = name, Type = type, OwnerNode = machine.Name };
                    group.Addresses.AddRange((addresses ?? new IPAddress[0]).Where(a => !a.Equals(IPAddress.Any)));
                    cluster.Groups.Add(group);
                }
            }
            return true;
        }

        public static bool Share(EstateMachine machine, string name, string path, EstateShareKind kind, string description)
        {
            lock (machine.Sync)
            {
                if (!ClusterStorageRules.CanShare(machine, name, path, kind))
                    return false;
                if (machine.Shares.Any(s => s.Kind == kind && s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    return true;
                machine.Shares.Add(new EstateShare { Name = name, Path = path, Kind = kind, ScopeName = ScopeOf(machine, path), Description = description });
            }
            return true;
        }

        // The file server role that owns the cluster disk the path is on.
        private static string ScopeOf(EstateMachine machine, string path)
        {
            var cluster = machine.Cluster;
            if (cluster == null || path == null || path.Length < 2 || path[1] != ':')
                return null;
            var disk = machine.Disks.FirstOrDefault(d => d.Partitions.Any(p => char.ToUpperInvariant(p.DriveLetter) == char.ToUpperInvariant(path[0])));
            var clusterDisk = disk == null ? null : cluster.FindDisk(disk.UniqueId ?? string.Empty);
            var role = clusterDisk == null ? null : cluster.FindGroup(clusterDisk.OwnerGroup);
            return role != null && (role.Type == ClusterGroupType.FileServer || role.Type == ClusterGroupType.ScaleOutFileServer) ? role.Name : null;
        }
    }

    /// <summary>
    /// Finds files in the install folders of the installed products.
    /// </summary>
    public static class ProductFolders
    {
        /// <summary>The install folder of the first EvveVex product holding the relative path, or null.</summary>
        public static string Holding(EstateMachine machine, string relativePath)
        {
            return machine.Products.Where(p => !string.IsNullOrEmpty(p.InstallLocation)
                    && (p.Name ?? string.Empty).StartsWith("EvveVex", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.InstallLocation)
                .FirstOrDefault(folder => machine.FileExists(System.IO.Path.Combine(folder, relativePath ?? string.Empty)));
        }
    }

    /// <summary>
    /// Finds adapters for host ports.
    /// </summary>
    public static class AdapterRules
    {
        public static EstateNetworkAdapter Find(EstateMachine machine, iSCSIPort port, bool byMac)
        {
            if (port == null)
                return null;
            if (byMac)
                return machine.NetworkAdapters.FirstOrDefault(a => SameMac(a.MacAddress, port.MacAddress));
            return machine.NetworkAdapters.FirstOrDefault(a => !string.IsNullOrEmpty(port.DeviceId) && string.Equals(a.DeviceId, port.DeviceId, StringComparison.OrdinalIgnoreCase))
                ?? machine.NetworkAdapters.FirstOrDefault(a => string.Equals(a.Name, port.Name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Whether no other machine of the estate has one of the port's static addresses.</summary>
        public static bool AddressesFree(EstateMachine machine, iSCSIPort port)
        {
            var taken = Estate.Current.Machines.Where(m => m != machine).SelectMany(m => m.NetworkAdapters.SelectMany(a => a.Addresses)).ToList();
            return port.Config.IpAddress.All(a => !taken.Contains(a));
        }

        private static bool SameMac(string a, string b)
        {
            string Digits(string mac) => new string((mac ?? string.Empty).Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
            return Digits(a).Length > 0 && Digits(a) == Digits(b);
        }
    }
}
