// Stand-in: the services, installed products, local users, shares and virtual machines of an estate machine.
using System;
using System.Collections.Generic;
using System.ServiceProcess;

namespace EvveVex.SmartDeployment.Stubs.Estate
{
    /// <summary>
    /// A Windows service: how it starts, whether it runs, and the services it needs.
    /// </summary>
    public class EstateService
    {
        public EstateService(string name, ServiceStartMode startMode, ServiceControllerStatus status)
        {
            Name = name;
            DisplayName = name;
            StartMode = startMode;
            Status = status;
        }

        public string Name { get; }

        public string DisplayName { get; set; }

        public ServiceStartMode StartMode { get; set; }

        public ServiceControllerStatus Status { get; set; }

        /// <summary>Names of the services this one depends on.</summary>
        public List<string> DependsOn { get; } = new List<string>();

        /// <summary>The program the service runs.</summary>
        public string ImagePath { get; set; }
    }

    /// <summary>
    /// An installed product (an MSI package, or a program installed otherwise).
    /// </summary>
    public class EstateProduct
    {
        public string Name { get; set; }

        public Version Version { get; set; }

        /// <summary>The MSI upgrade code; empty for a product not installed from an MSI.</summary>
        public Guid UpgradeCode { get; set; }

        public Guid ProductCode { get; set; } = Guid.NewGuid();

        public string InstallLocation { get; set; }

        public string Publisher { get; set; }

        /// <summary>Installed hotfixes of the product, by name.</summary>
        public List<string> Hotfixes { get; } = new List<string>();
    }

    /// <summary>
    /// A local user account.
    /// </summary>
    public class EstateUser
    {
        public EstateUser(string name, string password)
        {
            Name = name;
            Password = password;
        }

        public string Name { get; }

        public string Password { get; set; }

        public string FullName { get; set; }

        public string Comment { get; set; }

        /// <summary>Local groups the user is a member of (Administrators...).</summary>
        public HashSet<string> Groups { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// How a folder is shared.
    /// </summary>
    public enum EstateShareKind
    {
        Smb,
        Nfs
    }

    /// <summary>
    /// A shared folder, on the machine or on a clustered file server role (its scope).
    /// </summary>
    public class EstateShare
    {
        public string Name { get; set; }

        public string Path { get; set; }

        public EstateShareKind Kind { get; set; }

        /// <summary>The clustered role (file server) the share is scoped to; null for the machine itself.</summary>
        public string ScopeName { get; set; }

        public string Description { get; set; }
    }

    /// <summary>
    /// A Hyper-V virtual machine of an estate machine.
    /// </summary>
    public class EstateVirtualMachine
    {
        public string Id { get; set; } = Guid.NewGuid().ToString().ToUpperInvariant();

        public string Name { get; set; }

        /// <summary>The folder that holds its configuration and disks.</summary>
        public string DataRoot { get; set; }

        /// <summary>The generation subtype (Microsoft:Hyper-V:SubType:1 or 2).</summary>
        public string SubType { get; set; }

        /// <summary>Whether it is a role of the host's cluster.</summary>
        public bool IsClustered { get; set; }

        /// <summary>Its memory in megabytes.</summary>
        public long MemoryMb { get; set; }

        /// <summary>Its number of virtual processors.</summary>
        public int ProcessorCount { get; set; } = 1;

        /// <summary>Whether it runs.</summary>
        public EstateVirtualMachineState State { get; set; }

        /// <summary>Its SCSI controllers with their disk and DVD drives.</summary>
        public List<EstateVmScsiController> ScsiControllers { get; } = new List<EstateVmScsiController>();

        /// <summary>Its network adapters (synthetic ethernet ports).</summary>
        public List<EstateVmEthernetPort> EthernetPorts { get; } = new List<EstateVmEthernetPort>();

        /// <summary>The estate machine its guest became when it installed from an answer file; null before.</summary>
        public string GuestName { get; set; }
    }
}
