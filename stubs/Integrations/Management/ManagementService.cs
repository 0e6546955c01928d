// Stand-in: the Windows management (WMI) connection to a host that the templates use to read its
// installed EvveVex products, services, ports and IP settings and to change a few of them. Every
// call goes to the estate machine of the host, as a WMI call goes to the host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Threading;
using EvveVex.Integrations.Common.Management.root.CIMV2;
using EvveVex.Integrations.Common.Management.root.standardcimv2;
using EvveVex.Integrations.Common.Management.root.WMI;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.Integrations.Common.Management
{
    /// <summary>
    /// A management connection to one host by name and credential. Each call reaches the host
    /// again: an unknown or unreachable host throws a COMException, a wrong credential an
    /// UnauthorizedAccessException, as WMI does.
    /// </summary>
    public class ManagementService
    {
        private readonly string _computerName;

        private readonly NetworkCredential _credential;

        /// <summary>
        /// Connects to <paramref name="computerName"/> (this machine when empty) with
        /// <paramref name="credential"/> (the caller's own account when null); throws when the
        /// host cannot be reached or does not let the credential in.
        /// </summary>
        protected ManagementService(string computerName, NetworkCredential credential)
        {
            _computerName = computerName;
            _credential = credential;
            Machine();
        }

        /// <summary>
        /// The host name with its DNS domain (the host name alone in a workgroup).
        /// </summary>
        public string FullyQualifiedName => Machine().FullyQualifiedName;

        /// <summary>
        /// The drive Windows is installed on, as "C:".
        /// </summary>
        public string SystemDrive => Machine().SystemDrive;

        /// <summary>
        /// Writes a value into a WQL string literal: backslashes, double and single quotes get a
        /// backslash before them.
        /// </summary>
        public static string EscapeParam(string value)
        {
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "\\'");
        }

        /// <summary>
        /// The IP settings of the host's network adapter named <paramref name="adapterName"/>
        /// (its connection name); throws InvalidOperationException when the host has no adapter of
        /// that name. The estate keeps one set of settings, so both stores give it.
        /// </summary>
        public NetIpConfiguration GetNetIpConfiguration(string adapterName, NetPolicyStore store)
        {
            var machine = Machine();
            lock (machine.Sync)
            {
                var adapter = machine.NetworkAdapters.FirstOrDefault(a => !a.IsFibreChannel && string.Equals(a.Name, adapterName, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException($"No network adapter named '{adapterName}' was found on {machine.Name}.");
                return NetIpConfiguration.From(adapter);
            }
        }

        /// <summary>
        /// The estate machine of the host, reached again with the connection's credential.
        /// </summary>
        protected EstateMachine Machine() => Estate.Current.Connect(_computerName, _credential);

        /// <summary>The name the host was connected by.</summary>
        protected string ComputerName => _computerName;

        /// <summary>The credential the host was connected with.</summary>
        protected NetworkCredential Credential => _credential;
    }

    /// <summary>
    /// What the templates read and change on a host through its management connection.
    /// </summary>
    public interface IEvveVexManagementService
    {
        /// <summary>The host name with its DNS domain.</summary>
        string FullyQualifiedName { get; }

        /// <summary>The drive Windows is installed on, as "C:".</summary>
        string SystemDrive { get; }

        /// <summary>Whether the EvveVex server software is installed on the host.</summary>
        bool ServerInstalled { get; }

        /// <summary>The iSCSI initiator node name of the host.</summary>
        string iSCSINodeName { get; }

        /// <summary>The Fibre Channel ports of the host.</summary>
        FibreChannelPort[] FcPorts { get; }

        /// <summary>The installed EvveVex product of the kind <typeparamref name="T"/> (the highest version), or null.</summary>
        T GetProduct<T>() where T : EvveVexProduct;

        /// <summary>The Windows service of that name; InvalidOperationException when there is none.</summary>
        Win32_Service GetWinService(string name);

        /// <summary>Sets how the Windows service starts.</summary>
        void ChangeWinServiceStartMode(string name, ServiceStartMode startMode);

        /// <summary>Starts the Windows service (and the services it needs).</summary>
        void StartWinService(string name);

        /// <summary>Waits until the Windows service is in <paramref name="state"/>; false when <paramref name="timeout"/> passes first.</summary>
        bool WaitForWinServiceState(string name, ServiceControllerStatus state, TimeSpan timeout);

        /// <summary>Logs the host's iSCSI initiator in to the target portal at <paramref name="address"/>.</summary>
        void QuikIscsiConnect(string address);

        /// <summary>The IP settings of the network adapter named <paramref name="adapterName"/>.</summary>
        NetIpConfiguration GetNetIpConfiguration(string adapterName, NetPolicyStore store);

        /// <summary>
        /// The parameters Hyper-V gives a guest: HostName (the host's full name) and
        /// VirtualMachineId; empty when the host is not a virtual machine.
        /// </summary>
        IDictionary<string, object> GetVirtualMachineParameters();
    }

    /// <summary>
    /// The management connection to a host that the EvveVex templates use.
    /// </summary>
    public class EvveVexManagementService : ManagementService, IEvveVexManagementService
    {
        /// <summary>
        /// Connects to this machine with the caller's own account: the estate machine added
        /// under a local name.
        /// </summary>
        public EvveVexManagementService()
            : this(null, null)
        {
        }

        /// <summary>
        /// Connects to <paramref name="computerName"/> with <paramref name="credential"/>.
        /// </summary>
        public EvveVexManagementService(string computerName, NetworkCredential credential)
            : base(computerName, credential)
        {
        }

        /// <summary>
        /// Whether the EvveVex server software is installed: the host runs an EvveVex server, or
        /// its EvveVex software has the server part.
        /// </summary>
        public bool ServerInstalled
        {
            get
            {
                var machine = Machine();
                lock (machine.Sync)
                {
                    return machine.EvveVex.Server != null
                        || EstateEvveVexProduct.Find(machine, EvveVexProductKind.Executive)?.Parts.Contains(EstateEvveVexProduct.Server) == true;
                }
            }
        }

        /// <summary>
        /// The iSCSI initiator node name: the one set on the host, else the Windows default.
        /// </summary>
        public string iSCSINodeName => Machine().GetIscsiInitiatorName();

        /// <summary>
        /// The Fibre Channel ports of the host, each named by its WWPN.
        /// </summary>
        public FibreChannelPort[] FcPorts
        {
            get
            {
                var machine = Machine();
                lock (machine.Sync)
                {
                    return machine.NetworkAdapters.Where(a => a.IsFibreChannel && !string.IsNullOrEmpty(a.DeviceId))
                        .Select(a => new FibreChannelPort { PortName = a.DeviceId }).ToArray();
                }
            }
        }

        /// <summary>
        /// The installed EvveVex product of the kind <typeparamref name="T"/> with the highest
        /// version, read from the host's installed products; null when none is of that kind.
        /// </summary>
        public T GetProduct<T>() where T : EvveVexProduct
        {
            var machine = Machine();
            List<EstateProduct> products;
            lock (machine.Sync)
            {
                products = machine.Products.OrderByDescending(p => p.Version).ToList();
            }
            return products.Select(EvveVexProduct.Read).OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// The Windows service of that name as it is now; InvalidOperationException when the
        /// host has none.
        /// </summary>
        public Win32_Service GetWinService(string name)
        {
            var machine = Machine();
            lock (machine.Sync)
            {
                var service = machine.GetService(name);
                return new Win32_Service { Name = service.Name, StartMode = service.StartMode, State = service.Status };
            }
        }

        /// <summary>
        /// Sets how the Windows service starts; InvalidOperationException when the host has none.
        /// </summary>
        public void ChangeWinServiceStartMode(string name, ServiceStartMode startMode)
        {
            var machine = Machine();
            lock (machine.Sync)
            {
                machine.GetService(name).StartMode = startMode;
            }
        }

        /// <summary>
        /// Starts the Windows service after the services it needs; a missing or disabled service
        /// throws InvalidOperationException.
        /// </summary>
        public void StartWinService(string name)
        {
            Machine().StartService(name);
        }

        /// <summary>
        /// Reads the service's state, a second apart, until it is <paramref name="state"/>
        /// (true) or <paramref name="timeout"/> has passed (false).
        /// </summary>
        public bool WaitForWinServiceState(string name, ServiceControllerStatus state, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            while (true)
            {
                if (GetWinService(name).State == state)
                    return true;
                var left = end - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                    return false;
                Thread.Sleep(left < TimeSpan.FromSeconds(1) ? left : TimeSpan.FromSeconds(1));
            }
        }

        /// <summary>
        /// Logs the host's iSCSI initiator in, for good, to the EvveVex server front-end port
        /// listening on <paramref name="address"/>; throws InvalidOperationException when no
        /// running server has one there.
        /// </summary>
        public void QuikIscsiConnect(string address)
        {
            var result = new ConnectToIscsiTargetAction { ComputerName = ComputerName, Credential = Credential, IscsiTargets = new[] { address } }.Execute();
            if (result.State != ResultState.Success)
                throw new InvalidOperationException($"No iSCSI target answers at {address}.");
        }

        /// <summary>
        /// The Hyper-V guest parameters of the host when it is a virtual machine of another estate
        /// machine (a virtual machine named as the host): HostName, the full name of the machine
        /// that runs it, and VirtualMachineId, its id. Empty when no machine runs it.
        /// </summary>
        public IDictionary<string, object> GetVirtualMachineParameters()
        {
            var guest = Machine();
            var parameters = new Dictionary<string, object>();
            foreach (var host in Estate.Current.Machines.Where(m => m != guest))
            {
                lock (host.Sync)
                {
                    var virtualMachine = host.VirtualMachines.FirstOrDefault(v => ExecutiveRules.SameHost(v.Name, guest.Name) || ExecutiveRules.SameHost(v.Name, guest.FullyQualifiedName));
                    if (virtualMachine == null)
                        continue;
                    parameters["HostName"] = host.FullyQualifiedName;
                    parameters["VirtualMachineId"] = virtualMachine.Id;
                    return parameters;
                }
            }
            return parameters;
        }
    }
}

namespace EvveVex.SmartDeployment.Common.Management
{
    using EvveVex.Integrations.Common.Management;

    /// <summary>
    /// Opens management connections to hosts.
    /// </summary>
    public static class ManagementProxy
    {
        /// <summary>
        /// The management connection to <paramref name="host"/> with <paramref name="credential"/>
        /// (the caller's own account when null); throws as WMI does when the host cannot be
        /// reached or does not let the credential in.
        /// </summary>
        public static IEvveVexManagementService Connect(string host, NetworkCredential credential)
        {
            return new EvveVexManagementService(host, credential);
        }
    }
}
