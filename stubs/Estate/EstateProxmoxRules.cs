// Stand-in: the rules the Proxmox actions share on the in-memory estate: the login to a node (a
// call without a credential rides on the ticket of an earlier login), storage content as files of
// the node, disks a node can pass through, tasks and their UPIDs, and virtual machines, which start
// and stop by the rules the Hyper-V hosts use (a guest installs from an answer ISO).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;

namespace EvveVex.SmartDeployment.Stubs.Estate
{
    /// <summary>
    /// Rules the Proxmox actions share.
    /// </summary>
    public static class ProxmoxRules
    {
        /// <summary>The Debian packages the EvveVex storage plug-in needs on a node (iSCSI initiator, multipath).</summary>
        public static readonly string[] DependentPackages = { "open-iscsi", "multipath-tools" };

        /// <summary>The storage type the EvveVex plug-in brings.</summary>
        public const string PluginStorageType = "evvevex";

        /// <summary>The prefix of the MAC addresses Proxmox gives network devices.</summary>
        private const string MacPrefix = "BC2411";

        /// <summary>
        /// Logs in to the node <paramref name="name"/> as the estate lets machines in; without a
        /// credential, the account of the node's last login is used. A login with a credential
        /// gives a ticket that every node of the cluster takes. InvalidOperationException when the
        /// machine is no Proxmox node.
        /// </summary>
        public static EstateMachine Connect(string name, NetworkCredential credential)
        {
            var login = credential ?? EstateProxmoxNode.Find(Estate.Current.Find(name))?.Session;
            var machine = Estate.Current.Connect(name, login);
            var node = EstateProxmoxNode.Find(machine) ?? throw new InvalidOperationException($"{machine.Name} is not a Proxmox VE node.");
            if (credential != null)
            {
                foreach (var member in Members(machine, node))
                    EstateProxmoxNode.Of(member).Session = credential;
            }
            return machine;
        }

        /// <summary>The machines of the node's cluster, or the machine alone.</summary>
        public static IList<EstateMachine> Members(EstateMachine machine, EstateProxmoxNode node)
        {
            if (node.Cluster == null)
                return new List<EstateMachine> { machine };
            return node.Cluster.Nodes.Select(n => Estate.Current.Find(n)).Where(m => m != null && EstateProxmoxNode.Find(m) != null).ToList();
        }

        /// <summary>The storage of that name; InvalidOperationException when the node has none that takes the content.</summary>
        public static EstateProxmoxStorage Storage(EstateMachine machine, string name, string content)
        {
            var storage = EstateProxmoxNode.Of(machine).Storages.FirstOrDefault(s => s.Name.Equals(name ?? string.Empty, StringComparison.OrdinalIgnoreCase));
            if (storage == null || !storage.Enabled || !storage.Active)
                throw new InvalidOperationException($"storage '{name}' does not exist or is not active on node {machine.Name}");
            if (content != null && !storage.Content.Contains(content))
                throw new InvalidOperationException($"storage '{name}' does not support content type '{content}'");
            return storage;
        }

        /// <summary>The path of a file of that content in the storage (an ISO image below template/iso).</summary>
        public static string ContentPath(EstateProxmoxStorage storage, string content, string fileName)
        {
            var folder = content.Equals("iso", StringComparison.OrdinalIgnoreCase) ? "template/iso" : content;
            return Root(storage) + "/" + folder + "/" + fileName;
        }

        /// <summary>Bytes the storage holds: its files and the virtual disks allocated in it.</summary>
        public static long Used(EstateMachine machine, EstateProxmoxStorage storage)
        {
            var prefix = EstateMachine.NormalizePath(Root(storage)) + "\\";
            var files = machine.ListFiles(Root(storage)).Sum(f => (long)machine.ReadFile(f).Length);
            var disks = machine.Hyperv.VirtualHardDisks.Where(d => EstateMachine.NormalizePath(d.Key).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).Sum(d => d.Value.MaxSizeBytes);
            return files + disks;
        }

        /// <summary>Bytes still free in the storage.</summary>
        public static long Available(EstateMachine machine, EstateProxmoxStorage storage) => Math.Max(0, storage.Total - Used(machine, storage));

        /// <summary>The device path of a disk of the node (/dev/sda for disk 0).</summary>
        public static string DevicePath(EstateDisk disk) => "/dev/sd" + (char)('a' + disk.Number);

        /// <summary>The stable link of a disk below /dev/disk/by-id.</summary>
        public static string IdLink(EstateDisk disk) => "/dev/disk/by-id/scsi-" + (disk.UniqueId ?? disk.SerialNumber ?? "disk" + disk.Number);

        /// <summary>The disks of the node a virtual machine can be given: not the boot disk, and not given to one already.</summary>
        public static IList<EstateDisk> AvailableDisks(EstateMachine machine)
        {
            var used = EstateProxmoxNode.Of(machine).VmConfigs.Values.SelectMany(c => c.Values).Where(v => v != null).ToList();
            return machine.Disks.Where(d => !d.IsBoot && !used.Any(u => u.StartsWith(IdLink(d) + ",", StringComparison.Ordinal))).OrderBy(d => d.Number).ToList();
        }

        /// <summary>The virtual machine of that id on the node; InvalidOperationException when there is none.</summary>
        public static EstateVirtualMachine VirtualMachine(EstateMachine machine, string vmId)
        {
            if (!EstateProxmoxNode.Of(machine).VmConfigs.ContainsKey(vmId ?? string.Empty))
                throw new InvalidOperationException($"Configuration file 'nodes/{machine.Name}/qemu-server/{vmId}.conf' does not exist");
            return HypervRules.FindVirtualMachine(machine, vmId);
        }

        /// <summary>
        /// Runs <paramref name="work"/> as a task of the node and gives its UPID; an exception
        /// ends the task with the exception's message as its exit status.
        /// </summary>
        public static string RunTask(EstateMachine machine, string type, string id, Action work)
        {
            var node = EstateProxmoxNode.Of(machine);
            var start = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var user = node.Session?.UserName ?? "root@pam";
            EstateProxmoxTask task;
            lock (machine.Sync)
            {
                task = new EstateProxmoxTask
                {
                    Upid = string.Format(CultureInfo.InvariantCulture, "UPID:{0}:{1:X8}:{2:X8}:{3:X8}:{4}:{5}:{6}:", machine.Name, node.Tasks.Count + 1000, node.Tasks.Count, start, type, id, user),
                    Type = type,
                    Running = true
                };
                node.Tasks.Add(task);
            }
            try
            {
                work();
                task.ExitStatus = "OK";
            }
            catch (Exception exception)
            {
                task.ExitStatus = exception.Message;
            }
            task.Running = false;
            return task.Upid;
        }

        /// <summary>The task of that UPID (its node is named in it), after a login to the node; InvalidOperationException when there is none.</summary>
        public static EstateProxmoxTask Task(string upid)
        {
            var parts = (upid ?? string.Empty).Split(':');
            if (parts.Length < 8 || parts[0] != "UPID")
                throw new FormatException($"unable to parse worker upid '{upid}'");
            var machine = Connect(parts[1], null);
            lock (machine.Sync)
            {
                return EstateProxmoxNode.Of(machine).Tasks.FirstOrDefault(t => t.Upid == upid)
                    ?? throw new InvalidOperationException($"no such task '{upid}'");
            }
        }

        /// <summary>A MAC address from Proxmox's range that no port of the estate has, as twelve hex digits.</summary>
        public static string NextMacAddress()
        {
            var used = Estate.Current.Machines.SelectMany(m => m.VirtualMachines.ToArray()).SelectMany(v => v.EthernetPorts.ToArray()).Select(p => p.MacAddress).ToList();
            while (true)
            {
                var address = MacPrefix + Random.Shared.Next(0x1000000).ToString("X6");
                if (!used.Contains(address, StringComparer.OrdinalIgnoreCase))
                    return address;
            }
        }

        /// <summary>A network interface of the node by name, or null.</summary>
        public static EstateProxmoxInterface Interface(EstateMachine machine, string name)
        {
            return EstateProxmoxNode.Of(machine).Interfaces.FirstOrDefault(i => i.Name.Equals(name ?? string.Empty, StringComparison.OrdinalIgnoreCase));
        }

        private static string Root(EstateProxmoxStorage storage) => (storage.Path ?? "/mnt/pve/" + storage.Name).TrimEnd('/');
    }
}
