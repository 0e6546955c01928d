// Stand-in: what the EvveVex software keeps on the estate machines: the EvveVex servers and their
// server group (users, servers, pools, ports, virtual disks, hosts, replications), the
// certificates in the machines' stores and the VASA providers. Tests and runs fill it; the actions
// change it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using EvveVex.Executive.Scsi;

namespace EvveVex.SmartDeployment.Stubs.Estate
{
    /// <summary>
    /// The EvveVex part of one machine: the EvveVex server installed on it (null when none), the
    /// certificates of its stores and the VASA provider installed on it (null when none).
    /// </summary>
    public partial class EstateEvveVex
    {
        public EstateServer Server { get; set; }

        public List<EstateCertificate> Certificates { get; } = new List<EstateCertificate>();

        public EstateVasaProvider VasaProvider { get; set; }
    }

    /// <summary>
    /// A certificate in a store of a machine ("Root" for the trusted authorities, "TrustedPublisher"...).
    /// </summary>
    public class EstateCertificate
    {
        public string Store { get; set; }

        public string Subject { get; set; }

        /// <summary>The SHA-1 thumbprint in upper-case hex.</summary>
        public string Thumbprint { get; set; }
    }

    /// <summary>
    /// A group of EvveVex servers managed as one: its servers, the accounts it lets in with their
    /// roles, the hosts it serves (clients), its virtual disks, disk templates and replications,
    /// and its mirror recovery speed. Lock <see cref="Sync"/> around changes (before a machine's lock).
    /// </summary>
    public class EstateServerGroup
    {
        public object Sync { get; } = new object();

        public string Id { get; set; } = Guid.NewGuid().ToString();

        public string Alias { get; set; }

        public List<EstateServer> Servers { get; } = new List<EstateServer>();

        public List<EstateServerUser> Users { get; } = new List<EstateServerUser>();

        public List<EstateClient> Clients { get; } = new List<EstateClient>();

        public List<EstateVirtualDisk> VirtualDisks { get; } = new List<EstateVirtualDisk>();

        /// <summary>Names of the virtual disk templates.</summary>
        public List<string> Templates { get; } = new List<string>();

        public List<EstateReplication> Replications { get; } = new List<EstateReplication>();

        /// <summary>The speed mirrors recover at, in MB/s; 0 for the default.</summary>
        public int RecoverySpeed { get; set; }

        /// <summary>Whether the group maps the mirror paths between its servers itself (system-managed mirror mapping).</summary>
        public bool MirrorTrunkMappingEnabled { get; set; }

        /// <summary>
        /// Installs an EvveVex server of <paramref name="build"/> and <paramref name="productType"/>
        /// on the machine, in a server group of its own (aliased after the machine), with its
        /// Windows service (Dcsx, automatic, running) and virtualization started. The machine must
        /// have no server yet. This is what the EvveVex installer leaves.
        /// </summary>
        public static EstateServer Install(EstateMachine machine, Version build, string productType)
        {
            var group = new EstateServerGroup { Alias = machine.HostName };
            var server = new EstateServer(machine.Name, group) { ProductBuild = build, ProductType = productType };
            lock (machine.Sync)
            {
                if (machine.EvveVex.Server != null)
                    throw new InvalidOperationException($"{machine.Name} already runs an EvveVex server.");
                group.Servers.Add(server);
                machine.EvveVex.Server = server;
                machine.Services[EstateServer.ServiceName] = new EstateService(EstateServer.ServiceName, ServiceStartMode.Automatic, ServiceControllerStatus.Running);
            }
            return server;
        }
    }

    /// <summary>
    /// An EvveVex server: the machine it runs on, its build, whether virtualization runs on it,
    /// its settings, disk pools and the settings of its SCSI ports (the ports themselves are the
    /// machine's adapters, found by the server when it reads them).
    /// </summary>
    public class EstateServer
    {
        /// <summary>The Windows service of the EvveVex server.</summary>
        public const string ServiceName = "Dcsx";

        public EstateServer(string machineName, EstateServerGroup group)
        {
            MachineName = machineName;
            Group = group;
        }

        public string Id { get; set; } = Guid.NewGuid().ToString();

        /// <summary>The name of the estate machine the server runs on.</summary>
        public string MachineName { get; }

        /// <summary>The group the server is in (a group of its own until paired).</summary>
        public EstateServerGroup Group { get; set; }

        public Version ProductBuild { get; set; }

        /// <summary>The product type key (Standard, VSAN, ParallelSql...).</summary>
        public string ProductType { get; set; }

        public string InstallPath { get; set; } = @"C:\Program Files\EvveVex\Storage Server";

        /// <summary>Whether virtualization runs (the server serves and mirrors disks).</summary>
        public bool IsRunning { get; set; } = true;

        /// <summary>Cache size in bytes; 0 for the default.</summary>
        public long CacheSize { get; set; }

        public int Rank { get; set; }

        /// <summary>Whether the server may shut down without stopping virtualization first.</summary>
        public bool DirtyShutdownAllowed { get; set; }

        /// <summary>The folder its configuration is backed up to; null for the default (see ExecutiveRules).</summary>
        public string BackupFolder { get; set; }

        /// <summary>The client (host) the server runs on as a virtual machine, or null.</summary>
        public string HypervisorHostId { get; set; }

        /// <summary>Whether the machine's iSCSI initiator is logged in to the server's own front-end port.</summary>
        public bool IscsiLoopback { get; set; }

        /// <summary>Physical names of the other servers' mirror ports its mirror ports are connected to.</summary>
        public HashSet<string> MirrorConnections { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public List<EstatePool> Pools { get; } = new List<EstatePool>();

        /// <summary>The settings of the ports the server has found, by physical name.</summary>
        public List<EstateServerPort> Ports { get; } = new List<EstateServerPort>();

        /// <summary>The estate machine of the server, or null when it left the estate.</summary>
        public EstateMachine Machine => Estate.Current.Find(MachineName);
    }

    /// <summary>
    /// A SCSI port of a server: an Ethernet adapter (iSCSI, physical name "MAC:00-15-5D-01-02-03")
    /// or a Fibre Channel port (physical name its WWPN), with the alias, role and target name the
    /// server gives it.
    /// </summary>
    public class EstateServerPort
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();

        public string PhysicalName { get; set; }

        public string Alias { get; set; }

        public string Description { get; set; }

        public ScsiPortType Type { get; set; }

        public PortRole Role { get; set; }

        /// <summary>The iSCSI target name (IQN) of an iSCSI port; the WWPN of a Fibre Channel port.</summary>
        public string PortName { get; set; }
    }

    /// <summary>
    /// A disk pool of a server: the physical disks in it (by serial number, with their tier), its
    /// capacity and how much of it is allocated.
    /// </summary>
    public class EstatePool
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();

        public string Name { get; set; }

        /// <summary>Tier of each pooled disk, by the disk's serial number.</summary>
        public Dictionary<string, int> Disks { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public int MaxTier { get; set; } = 1;

        /// <summary>Storage allocation unit in MB.</summary>
        public uint Sau { get; set; } = 128;

        /// <summary>Bytes of the pooled disks.</summary>
        public long Capacity { get; set; }

        /// <summary>Bytes written by the virtual disks.</summary>
        public long Allocated { get; set; }

        /// <summary>Percent allocated from which the pool is short of space.</summary>
        public int WarningThreshold { get; set; } = 80;

        /// <summary>Whether the pool is still reclaiming (zeroing) space, as after it was made.</summary>
        public bool Reclaiming { get; set; }
    }

    /// <summary>
    /// A virtual disk of the group: its size and SCSI identity, the servers holding a copy (the
    /// first owns it, the others mirror it) and the hosts (client or server ids) it is served to.
    /// </summary>
    public class EstateVirtualDisk
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N").ToUpperInvariant();

        public string Name { get; set; }

        /// <summary>Size in bytes.</summary>
        public long Size { get; set; }

        /// <summary>The SCSI device identifier (page 83) hosts know the disk by.</summary>
        public string ScsiDeviceId { get; set; }

        /// <summary>Ids of the servers holding a copy, the owner first.</summary>
        public List<string> ServerIds { get; } = new List<string>();

        /// <summary>Ids of the clients and servers the disk is served to.</summary>
        public HashSet<string> ServedTo { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A host the group serves disks to, with its SCSI ports (iSCSI initiator names, WWPNs) and
    /// preferred servers.
    /// </summary>
    public class EstateClient
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();

        /// <summary>The host's name (its DNS name or machine name).</summary>
        public string Name { get; set; }

        public List<string> Ports { get; } = new List<string>();

        public HashSet<string> PreferredServerIds { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An account the group lets in, with its roles (Owners, Readers, VVolManagers); a Windows
    /// account let in by Windows logon has no password.
    /// </summary>
    public class EstateServerUser
    {
        public EstateServerUser(string name, string password)
        {
            Name = name;
            Password = password;
        }

        /// <summary>DOMAIN\user or user.</summary>
        public string Name { get; }

        public string Password { get; set; }

        public HashSet<string> Roles { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An asynchronous replication of a virtual disk to another group: whether it also runs back
    /// (both directions) and whether its initial copy is still running.
    /// </summary>
    public class EstateReplication
    {
        public string Name { get; set; }

        public string PartnerGroup { get; set; }

        public bool Bidirectional { get; set; }

        public bool Initializing { get; set; }
    }

    /// <summary>
    /// A VASA provider on a machine: the port it listens on, whether it runs, the provider nodes
    /// that synchronize with it (machine names) and the storage arrays (EvveVex server hosts)
    /// registered with it.
    /// </summary>
    public partial class EstateVasaProvider
    {
        public ushort Port { get; set; }

        public bool IsRunning { get; set; } = true;

        public List<string> Nodes { get; } = new List<string>();

        public List<string> StorageArrays { get; } = new List<string>();
    }
}
