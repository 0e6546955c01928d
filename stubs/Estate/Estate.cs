// Stand-in: the remote Windows machines that the actions reach by name and credential. One
// in-memory estate that tests and runs fill with the machines they need; nothing in it is fixed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace EvveVex.SmartDeployment.Stubs.Estate
{
    /// <summary>
    /// The machines the actions can reach, by name (case-insensitive). An action connects with a
    /// name and a credential: an unknown or unreachable machine throws a COMException (the RPC
    /// server is unavailable), a wrong credential an UnauthorizedAccessException (access is
    /// denied), as WMI does. A name of the local machine (empty, ".", localhost, the loopback
    /// address, the machine's own name or addresses) finds the estate machine added under any such
    /// name.
    /// </summary>
    public partial class Estate
    {
        /// <summary>HRESULT of "The RPC server is unavailable".</summary>
        public const int RpcServerUnavailable = unchecked((int)0x800706BA);

        private static Estate _current = new Estate();

        private readonly Dictionary<string, EstateMachine> _machines = new Dictionary<string, EstateMachine>(StringComparer.OrdinalIgnoreCase);
        private readonly List<EstateCluster> _clusters = new List<EstateCluster>();

        /// <summary>
        /// The estate the actions work on.
        /// </summary>
        public static Estate Current => _current;

        /// <summary>
        /// Replaces the current estate with an empty one and returns it.
        /// </summary>
        public static Estate Reset()
        {
            _current = new Estate();
            return _current;
        }

        /// <summary>
        /// The machines, in the order they were added.
        /// </summary>
        public IList<EstateMachine> Machines
        {
            get
            {
                lock (_machines)
                {
                    return _machines.Values.ToList();
                }
            }
        }

        /// <summary>
        /// The failover clusters formed on the machines.
        /// </summary>
        public IList<EstateCluster> Clusters
        {
            get
            {
                lock (_machines)
                {
                    return _clusters.ToList();
                }
            }
        }

        /// <summary>
        /// Adds a machine reached as <paramref name="name"/> with <paramref name="credential"/>
        /// (null: any credential is let in) and returns it to be filled. A second machine of the
        /// same name throws.
        /// </summary>
        public EstateMachine AddMachine(string name, NetworkCredential credential)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("A machine needs a name.", nameof(name));
            var machine = new EstateMachine(name, credential);
            lock (_machines)
            {
                if (_machines.ContainsKey(name))
                    throw new InvalidOperationException($"The estate already has a machine named {name}.");
                _machines.Add(name, machine);
            }
            return machine;
        }

        /// <summary>
        /// Adds a failover cluster of the given nodes (machines already in the estate) and returns it.
        /// </summary>
        public EstateCluster AddCluster(string name, string domain, params string[] nodeNames)
        {
            var cluster = new EstateCluster(name, domain);
            lock (_machines)
            {
                foreach (var nodeName in nodeNames)
                {
                    var machine = Find(nodeName) ?? throw new InvalidOperationException($"The estate has no machine named {nodeName}.");
                    machine.Cluster = cluster;
                    cluster.Nodes.Add(machine.Name);
                }
                _clusters.Add(cluster);
            }
            return cluster;
        }

        /// <summary>
        /// The machine of that name or full name (host name and domain), the estate's local machine
        /// for a local name, or the machine whose adapter has that static address; null if none.
        /// </summary>
        public EstateMachine Find(string name)
        {
            lock (_machines)
            {
                if (!string.IsNullOrEmpty(name) && _machines.TryGetValue(name, out var machine))
                    return machine;
                // A machine of a domain is reached by its full name too, as the EvveVex server
                // group and the cluster name it.
                var byFullName = string.IsNullOrEmpty(name) ? null : _machines.Values.FirstOrDefault(m => !string.IsNullOrEmpty(m.Domain) && m.FullyQualifiedName.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (byFullName != null)
                    return byFullName;
                if (!IsLocalName(name))
                    return FindByAddress(name);
                return _machines.Values.FirstOrDefault(m => IsLocalName(m.Name));
            }
        }

        /// <summary>
        /// The machine of that name when it is reachable and lets the credential in; throws as WMI
        /// does otherwise. A null credential stands for the caller's own account, which the local
        /// machine and machines that trust the caller let in.
        /// </summary>
        public EstateMachine Connect(string name, NetworkCredential credential)
        {
            var machine = Find(name);
            if (machine == null || !machine.IsReachable)
                throw new COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", RpcServerUnavailable);
            if (!machine.Accepts(credential, IsLocalName(name)))
                throw new UnauthorizedAccessException("Access is denied. (Exception from HRESULT: 0x80070005 (E_ACCESSDENIED))");
            return machine;
        }

        /// <summary>
        /// Connects to the machine that owns the cluster of the machine reached as
        /// <paramref name="name"/>; throws InvalidOperationException when it is in no cluster.
        /// </summary>
        public EstateCluster ConnectCluster(string name, NetworkCredential credential)
        {
            var machine = Connect(name, credential);
            return machine.Cluster ?? throw new InvalidOperationException($"{machine.Name} is not a node of a failover cluster.");
        }

        /// <summary>
        /// True for a name of this machine: empty, ".", localhost, a loopback address written as
        /// 127.0.0.1 or ::1, the machine name, its fully qualified name, or one of its own addresses.
        /// </summary>
        public static bool IsLocalName(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name == "." || name.Equals("localhost", StringComparison.OrdinalIgnoreCase))
                return true;
            var machineName = Environment.MachineName;
            if (name.Equals(machineName, StringComparison.OrdinalIgnoreCase))
                return true;
            var domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            if (!string.IsNullOrEmpty(domain) && name.Equals(machineName + "." + domain, StringComparison.OrdinalIgnoreCase))
                return true;
            if (!IPAddress.TryParse(name, out var address))
                return false;
            if (address.Equals(IPAddress.Loopback) || address.Equals(IPAddress.IPv6Loopback))
                return true;
            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Any(u => u.Address.Equals(address));
        }
    }
}
