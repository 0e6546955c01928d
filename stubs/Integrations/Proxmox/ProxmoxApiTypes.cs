// Stand-in: the data a Proxmox VE node's API gives about a cluster's nodes, a node's network
// interfaces, storages, disks and virtual machines, with only the fields the deployment reads.
using EvveVex.SmartDeployment.Actions.ProxmoxGuestOs_Common;

namespace EvveVex.Integrations.Common.Proxmox
{
    /// <summary>
    /// A node of a cluster and whether it is up.
    /// </summary>
    public class ProxmoxNode
    {
        public string Name { get; set; }

        public ProxmoxNodeStatus Status { get; set; }
    }

    /// <summary>
    /// A network interface of a node: a port or bond (adapters) or a bridge.
    /// </summary>
    public class ProxmoxNetworkInterface
    {
        public string Name { get; set; }

        /// <summary>Whether the device is there.</summary>
        public bool Exists { get; set; }

        /// <summary>Whether it is up.</summary>
        public bool Active { get; set; }

        /// <summary>Its IPv4 address; null for none.</summary>
        public string Address { get; set; }

        public string Netmask { get; set; }

        public string Gateway { get; set; }

        public bool VlanAware { get; set; }

        /// <summary>The ports of a bridge, separated by spaces.</summary>
        public string BridgePorts { get; set; }
    }

    /// <summary>
    /// A storage of a node and its use, in bytes.
    /// </summary>
    public class ProxmoxStorageStatus
    {
        public string Name { get; set; }

        public bool Active { get; set; }

        public bool Enabled { get; set; }

        public long Used { get; set; }

        public long Available { get; set; }

        public long Total { get; set; }
    }

    /// <summary>
    /// A disk of a node that a virtual machine can be given.
    /// </summary>
    public class ProxmoxDisk
    {
        /// <summary>Its device path (/dev/sdb).</summary>
        public string DevPath { get; set; }

        public bool GptPartitioned { get; set; }

        /// <summary>Size in bytes.</summary>
        public long Size { get; set; }

        /// <summary>Its stable link below /dev/disk/by-id.</summary>
        public string Id_Link { get; set; }
    }

    /// <summary>
    /// A virtual machine of a node.
    /// </summary>
    public class ProxmoxVirtualMachine
    {
        public long VmId { get; set; }

        public string Name { get; set; }
    }
}
