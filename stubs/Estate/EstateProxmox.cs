// Stand-in: the Proxmox VE part of an estate machine that is a Proxmox node: its cluster, network
// interfaces (ports, bonds, bridges), storages, installed packages and plug-ins, the Proxmox
// settings of its virtual machines, and its tasks. The virtual machines themselves (disks, ISO
// devices, network devices and MAC addresses) are the machine's VirtualMachines.
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.CompilerServices;

namespace EvveVex.SmartDeployment.Stubs.Estate
{
    /// <summary>
    /// The Proxmox data of one machine (<see cref="Of"/> makes the machine a Proxmox node,
    /// <see cref="Find"/> reads it). Lock the machine's Sync around changes.
    /// </summary>
    public class EstateProxmoxNode
    {
        private static readonly ConditionalWeakTable<EstateMachine, EstateProxmoxNode> Nodes = new ConditionalWeakTable<EstateMachine, EstateProxmoxNode>();

        /// <summary>The Proxmox data of the machine, which becomes a node (empty) when it was none.</summary>
        public static EstateProxmoxNode Of(EstateMachine machine) => Nodes.GetValue(machine, m => new EstateProxmoxNode());

        /// <summary>The Proxmox data of the machine; null when it is no Proxmox node.</summary>
        public static EstateProxmoxNode Find(EstateMachine machine) => machine != null && Nodes.TryGetValue(machine, out var node) ? node : null;

        /// <summary>The cluster the node belongs to; null for a node on its own.</summary>
        public EstateProxmoxCluster Cluster { get; set; }

        /// <summary>The account of the last login to the API (its ticket); calls without a credential ride on it.</summary>
        public NetworkCredential Session { get; set; }

        /// <summary>The network interfaces as the node's configuration holds them, applied or pending.</summary>
        public List<EstateProxmoxInterface> Interfaces { get; } = new List<EstateProxmoxInterface>();

        public List<EstateProxmoxStorage> Storages { get; } = new List<EstateProxmoxStorage>();

        /// <summary>The Debian packages installed, name to version.</summary>
        public Dictionary<string, string> Packages { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The storage plug-ins installed, package name to version.</summary>
        public Dictionary<string, string> Plugins { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The Proxmox settings of each virtual machine (cores, memory, bios, net0, scsi1...), by VM id.</summary>
        public Dictionary<string, Dictionary<string, string>> VmConfigs { get; } = new Dictionary<string, Dictionary<string, string>>();

        public List<EstateProxmoxTask> Tasks { get; } = new List<EstateProxmoxTask>();
    }

    /// <summary>
    /// A Proxmox cluster: its name and the names of its node machines.
    /// </summary>
    public class EstateProxmoxCluster
    {
        public string Name { get; set; }

        public List<string> Nodes { get; } = new List<string>();
    }

    /// <summary>
    /// A network interface of a node: a port (eth), a bond of ports, or a bridge over ports or
    /// bonds. A change is pending until the network configuration is reloaded.
    /// </summary>
    public class EstateProxmoxInterface
    {
        public string Name { get; set; }

        /// <summary>eth, bond or bridge.</summary>
        public string Type { get; set; }

        /// <summary>Whether the device is there (a port's network card).</summary>
        public bool Exists { get; set; } = true;

        /// <summary>Whether it is up.</summary>
        public bool Active { get; set; }

        /// <summary>Whether it comes up when the node starts (auto).</summary>
        public bool AutoStart { get; set; } = true;

        /// <summary>Whether the node's running network has it as configured; false while a change waits for a reload.</summary>
        public bool Applied { get; set; } = true;

        /// <summary>Its IPv4 address; null for none.</summary>
        public IPAddress Address { get; set; }

        public int PrefixLength { get; set; }

        public IPAddress Gateway { get; set; }

        /// <summary>The ports of a bridge, or the members of a bond, separated by spaces.</summary>
        public string Ports { get; set; }

        public bool VlanAware { get; set; }

        public string Comments { get; set; }
    }

    /// <summary>
    /// A storage of a node: where its content lives (ISO images and virtual machine disks as files
    /// of the machine below <see cref="Path"/>), what content it takes, and its size.
    /// </summary>
    public class EstateProxmoxStorage
    {
        public string Name { get; set; }

        /// <summary>dir, lvmthin, ... or the type a plug-in brings.</summary>
        public string Type { get; set; } = "dir";

        /// <summary>The folder of its content; null: /mnt/pve/&lt;name&gt;.</summary>
        public string Path { get; set; }

        /// <summary>The content types it takes (iso, images, vztmpl, backup...).</summary>
        public HashSet<string> Content { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Size in bytes.</summary>
        public long Total { get; set; }

        public bool Enabled { get; set; } = true;

        public bool Active { get; set; } = true;

        /// <summary>What a plug-in's storage was set up with (portals, servers, account...).</summary>
        public Dictionary<string, string> Settings { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A task the node ran, known by its UPID; it ended well when its exit status is OK.
    /// </summary>
    public class EstateProxmoxTask
    {
        public string Upid { get; set; }

        /// <summary>qmcreate, qmstart, qmstop, imgcopy, srvreload...</summary>
        public string Type { get; set; }

        public bool Running { get; set; }

        /// <summary>OK, or the error the task ended with.</summary>
        public string ExitStatus { get; set; }
    }
}
