// Stand-in: the rules of the EvveVex servers of the in-memory estate that the actions share (who
// the server group lets in and with which roles, which server a name means, the ports a server
// finds, which hosts are logged in, what a host sees of a served virtual disk).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using EvveVex.Executive.Scsi;
using EvveVex.Integrations.Common.Net;

namespace EvveVex.SmartDeployment.Stubs.Estate
{
    /// <summary>
    /// A connection to the EvveVex server group through one of its servers: who is logged in and
    /// with which roles.
    /// </summary>
    public class ExecutiveSession
    {
        public EstateMachine Machine { get; set; }

        public EstateServer Server { get; set; }

        public EstateServerGroup Group => Server.Group;

        /// <summary>The account logged in (DOMAIN\user or user).</summary>
        public string UserName { get; set; }

        /// <summary>Whether the account is an administrator of the server's machine (it then has every role).</summary>
        public bool IsAdministrator { get; set; }

        /// <summary>The roles the group gives the account.</summary>
        public HashSet<string> Roles { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public bool HasRole(string role) => IsAdministrator || Roles.Contains(role ?? string.Empty);
    }

    /// <summary>
    /// The rules of the EvveVex servers of the estate.
    /// </summary>
    public static class ExecutiveRules
    {
        public const string OwnersRole = "Owners";
        public const string ReadersRole = "Readers";
        public const string VVolManagersRole = "VVolManagers";

        /// <summary>The local account of an EvveVex server that the group lets in as an administrator.</summary>
        public const string DcsAdmin = "DcsAdmin";

        /// <summary>The first build whose servers serve disks to themselves over the null port.</summary>
        public static readonly Version NullPortBuild = new Version(15, 0, 200, 0);

        /// <summary>The subject of the certificate EvveVex software is signed with.</summary>
        public const string PublisherSubject = "CN=EvveVex Software, O=EvveVex";

        /// <summary>The thumbprint of the publisher certificate (SHA-1 of its subject here, in upper-case hex).</summary>
        public static string PublisherThumbprint =>
            Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(PublisherSubject)));

        /// <summary>The account the caller runs as, the one a null or empty credential stands for.</summary>
        public static string CurrentUser => Environment.UserDomainName + "\\" + Environment.UserName;

        /// <summary>
        /// Connects to the server group through the EvveVex server of the machine <paramref name="name"/>.
        /// An unknown or unreachable machine throws a COMException as the estate does; a machine
        /// without an EvveVex server, or whose service (Dcsx) is not running, an
        /// EndpointNotFoundException; an account the group does not let in an
        /// UnauthorizedAccessException. The group lets in the machine's administrators (its
        /// credential, a local administrator such as DcsAdmin with the right password, the
        /// caller's own account where the machine lets it in) with every role, and its users with
        /// their roles (the caller's own account by name, other accounts by password).
        /// </summary>
        public static ExecutiveSession Connect(string name, NetworkCredential credential)
        {
            var machine = Estate.Current.Find(name);
            if (machine == null || !machine.IsReachable)
                throw new COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", Estate.RpcServerUnavailable);
            EstateServer server;
            bool running;
            lock (machine.Sync)
            {
                server = machine.EvveVex.Server;
                running = server != null && machine.Services.TryGetValue(EstateServer.ServiceName, out var service)
                    && service.Status == ServiceControllerStatus.Running;
            }
            if (!running)
                throw new EndpointNotFoundException($"There was no EvveVex server listening on {name}.");

            var local = Estate.IsLocalName(name);
            var session = new ExecutiveSession { Machine = machine, Server = server };
            var ownAccount = credential == null || string.IsNullOrEmpty(credential.UserName);
            session.UserName = ownAccount ? CurrentUser : credential.UserName;
            if (machine.Accepts(credential, local) || (!ownAccount && IsLocalAdministrator(machine, credential)))
            {
                session.IsAdministrator = true;
                return session;
            }
            lock (server.Group.Sync)
            {
                var user = server.Group.Users.FirstOrDefault(u => SameAccount(u.Name, session.UserName)
                    && (ownAccount ? u.Password == null : u.Password != null && u.Password == credential.Password));
                if (user == null)
                    throw new UnauthorizedAccessException($"Access is denied: {session.UserName} is not a user of server group {server.Group.Alias}.");
                session.Roles.UnionWith(user.Roles);
            }
            return session;
        }

        /// <summary>
        /// The EvveVex server of the machine named so when the machine is reached and the
        /// server's service runs; null otherwise.
        /// </summary>
        public static EstateServer RunningServer(string name)
        {
            var machine = FindMachine(name);
            if (machine == null || !machine.IsReachable)
                return null;
            lock (machine.Sync)
            {
                var server = machine.EvveVex.Server;
                return server != null && machine.Services.TryGetValue(EstateServer.ServiceName, out var service)
                    && service.Status == ServiceControllerStatus.Running ? server : null;
            }
        }

        /// <summary>
        /// Whether the two servers can be in one group or are: they run the same build and one of
        /// them is alone in its group.
        /// </summary>
        public static bool CanPair(EstateServer server, EstateServer partner)
        {
            if (server.Group == partner.Group)
                return true;
            return Equals(server.ProductBuild, partner.ProductBuild) && (server.Group.Servers.Count == 1 || partner.Group.Servers.Count == 1);
        }

        /// <summary>
        /// Puts the two servers in one group: a server alone in its group joins the other's (the
        /// partner when both are alone). False when they cannot be paired (see CanPair).
        /// </summary>
        public static bool Pair(EstateServer server, EstateServer partner)
        {
            var first = server.Group;
            var second = partner.Group;
            var lockFirst = string.CompareOrdinal(first.Id, second.Id) <= 0 ? first : second;
            var lockSecond = lockFirst == first ? second : first;
            lock (lockFirst.Sync)
            {
                lock (lockSecond.Sync)
                {
                    if (!CanPair(server, partner))
                        return false;
                    if (partner.Group.Servers.Count == 1)
                        Join(partner, server.Group);
                    else
                        Join(server, partner.Group);
                    return true;
                }
            }
        }

        /// <summary>
        /// Runs <paramref name="execute"/> until its result has <paramref name="state"/> or
        /// <paramref name="timeout"/> has passed (a second between runs) and gives the last result.
        /// </summary>
        public static T Wait<T>(Func<T> execute, Common.Entity.ResultState state, TimeSpan timeout) where T : Common.Entity.IRemoteActionResult
        {
            var end = DateTime.UtcNow + timeout;
            while (true)
            {
                var result = execute();
                var left = end - DateTime.UtcNow;
                if (result.State == state || left <= TimeSpan.Zero)
                    return result;
                Thread.Sleep(left < TimeSpan.FromSeconds(1) ? left : TimeSpan.FromSeconds(1));
            }
        }

        /// <summary>
        /// Whether two names are of one host: equal without case, or, where one is a short name,
        /// equal in their first label (an address must be equal).
        /// </summary>
        public static bool SameHost(string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
                return false;
            if (first.Equals(second, StringComparison.OrdinalIgnoreCase))
                return true;
            if (IPAddress.TryParse(first, out _) || IPAddress.TryParse(second, out _))
                return false;
            if (first.Contains('.') && second.Contains('.'))
                return false;
            return first.Split('.')[0].Equals(second.Split('.')[0], StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Whether two accounts are one: the same user, in the same domain where both name one.</summary>
        public static bool SameAccount(string first, string second)
        {
            Split(first, out var firstDomain, out var firstUser);
            Split(second, out var secondDomain, out var secondUser);
            if (!firstUser.Equals(secondUser, StringComparison.OrdinalIgnoreCase))
                return false;
            return firstDomain.Length == 0 || secondDomain.Length == 0 || firstDomain == "." || secondDomain == "."
                || firstDomain.Split('.')[0].Equals(secondDomain.Split('.')[0], StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The estate machine of a host name (its estate name, host name or full name), or null.</summary>
        public static EstateMachine FindMachine(string name)
        {
            return Estate.Current.Find(name)
                ?? Estate.Current.Machines.FirstOrDefault(m => SameHost(m.Name, name) || SameHost(m.FullyQualifiedName, name));
        }

        /// <summary>Whether <paramref name="name"/> names the server: its id, its machine's name, host name or full name.</summary>
        public static bool IsNamed(EstateServer server, string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;
            if (server.Id.Equals(name, StringComparison.OrdinalIgnoreCase) || SameHost(server.MachineName, name))
                return true;
            var machine = server.Machine;
            return machine != null && SameHost(machine.FullyQualifiedName, name);
        }

        /// <summary>The server of the group that <paramref name="name"/> names (see IsNamed), or null.</summary>
        public static EstateServer FindServer(EstateServerGroup group, string name) => group.Servers.FirstOrDefault(s => IsNamed(s, name));

        /// <summary>The host of the group with the id <paramref name="id"/> (any case), or null.</summary>
        public static EstateClient FindClient(EstateServerGroup group, string id) => group.Clients.FirstOrDefault(c => c.Id.Equals(id ?? string.Empty, StringComparison.OrdinalIgnoreCase));

        /// <summary>The servers of the group a name means: all when it is empty, else those it names.</summary>
        public static IList<EstateServer> Match(EstateServerGroup group, string serverName)
        {
            return string.IsNullOrWhiteSpace(serverName) ? group.Servers.ToList() : group.Servers.Where(s => IsNamed(s, serverName)).ToList();
        }

        /// <summary>The full name of a server's host (its machine name when the machine left the estate).</summary>
        public static string HostName(EstateServer server) => server.Machine?.FullyQualifiedName ?? server.MachineName;

        /// <summary>
        /// Whether two port names are of one port: compared without case, separators and the
        /// "MAC:" prefix, so that MAC addresses and WWPNs match in any writing.
        /// </summary>
        public static bool SamePhysicalName(string first, string second)
        {
            string Normalize(string name)
            {
                var text = (name ?? string.Empty).Trim();
                if (text.StartsWith("MAC:", StringComparison.OrdinalIgnoreCase))
                    text = text.Substring(4);
                return new string(text.Where(c => c != ':' && c != '-' && c != '.').ToArray()).ToUpperInvariant();
            }
            var normalized = Normalize(first);
            return normalized.Length > 0 && normalized == Normalize(second);
        }

        /// <summary>
        /// The ports the server finds now: one for each adapter of its machine (iSCSI for an
        /// Ethernet adapter, named "MAC:" and its address; Fibre Channel named by its WWPN), with
        /// the settings the server keeps for it. A port first found gets the adapter's name as
        /// alias, no role and, for iSCSI, a target name made from the host name and its number. An
        /// unreachable machine shows none. Call under the group's lock.
        /// </summary>
        public static IList<EstateServerPort> ReadPorts(EstateServer server)
        {
            var machine = server.Machine;
            if (machine == null || !machine.IsReachable)
                return new List<EstateServerPort>();
            List<EstateNetworkAdapter> adapters;
            lock (machine.Sync)
            {
                adapters = machine.NetworkAdapters.ToList();
            }
            var found = new List<EstateServerPort>();
            foreach (var adapter in adapters)
            {
                var physicalName = PhysicalNameOf(adapter);
                if (physicalName == null)
                    continue;
                var port = server.Ports.FirstOrDefault(p => SamePhysicalName(p.PhysicalName, physicalName));
                if (port == null)
                {
                    var type = adapter.IsFibreChannel ? ScsiPortType.FibreChannel : ScsiPortType.iSCSI;
                    port = new EstateServerPort
                    {
                        PhysicalName = physicalName,
                        Alias = adapter.Name,
                        Type = type,
                        PortName = adapter.IsFibreChannel
                            ? adapter.DeviceId
                            : $"iqn.2000-08.com.evvevex:{machine.HostName.ToLowerInvariant()}-{server.Ports.Count(p => p.Type == ScsiPortType.iSCSI) + 1}"
                    };
                    server.Ports.Add(port);
                }
                found.Add(port);
            }
            return found;
        }

        /// <summary>The first iSCSI port of the server with the front-end role, or null. Call under the group's lock.</summary>
        public static EstateServerPort FrontEndIscsiPort(EstateServer server)
        {
            return ReadPorts(server).FirstOrDefault(p => p.Type == ScsiPortType.iSCSI && p.Role.HasFlag(PortRole.Frontend));
        }

        /// <summary>The adapter of the server's machine behind a port, or null.</summary>
        public static EstateNetworkAdapter AdapterOf(EstateServer server, EstateServerPort port)
        {
            var machine = server.Machine;
            if (machine == null)
                return null;
            lock (machine.Sync)
            {
                return machine.NetworkAdapters.FirstOrDefault(a => SamePhysicalName(PhysicalNameOf(a), port.PhysicalName));
            }
        }

        /// <summary>The server port of the group with that physical name, and its server; null if none.</summary>
        public static EstateServerPort FindPort(EstateServerGroup group, string physicalName, out EstateServer owner)
        {
            foreach (var server in group.Servers)
            {
                var port = ReadPorts(server).FirstOrDefault(p => SamePhysicalName(p.PhysicalName, physicalName));
                if (port != null)
                {
                    owner = server;
                    return port;
                }
            }
            owner = null;
            return null;
        }

        /// <summary>
        /// Whether the client is logged in to the running server: a machine of the client's name
        /// has an iSCSI session from one of the client's ports to a target of the server's ports,
        /// or the client has a Fibre Channel port and the server a Fibre Channel front-end port.
        /// Call under the group's lock.
        /// </summary>
        public static bool IsConnected(EstateClient client, EstateServer server)
        {
            if (!server.IsRunning || server.Machine?.IsReachable != true)
                return false;
            var ports = ReadPorts(server);
            if (ports.Any(p => p.Type == ScsiPortType.FibreChannel && p.Role.HasFlag(PortRole.Frontend))
                && client.Ports.Any(c => !c.StartsWith("iqn.", StringComparison.OrdinalIgnoreCase)))
                return true;
            var machine = FindMachine(client.Name);
            if (machine == null)
                return false;
            lock (machine.Sync)
            {
                return machine.IscsiSessions.Any(s => client.Ports.Contains(s.InitiatorName, StringComparer.OrdinalIgnoreCase)
                    && ports.Any(p => p.Type == ScsiPortType.iSCSI && p.PortName.Equals(s.TargetName, StringComparison.OrdinalIgnoreCase)));
            }
        }

        /// <summary>
        /// The initiator ports the group sees that are not its servers': the initiator names of
        /// the iSCSI sessions of estate machines to targets of its servers, and the Fibre Channel
        /// ports of the other machines where one of its servers has a Fibre Channel port. Call
        /// under the group's lock.
        /// </summary>
        public static IList<string> SeenInitiators(EstateServerGroup group)
        {
            var targets = new List<string>();
            var fibreChannel = false;
            foreach (var server in group.Servers)
            {
                var ports = ReadPorts(server);
                targets.AddRange(ports.Where(p => p.Type == ScsiPortType.iSCSI).Select(p => p.PortName));
                fibreChannel |= ports.Any(p => p.Type == ScsiPortType.FibreChannel);
            }
            var serverMachines = group.Servers.Select(s => s.MachineName).ToList();
            var seen = new List<string>();
            foreach (var machine in Estate.Current.Machines.Where(m => m.IsReachable))
            {
                lock (machine.Sync)
                {
                    seen.AddRange(machine.IscsiSessions.Where(s => targets.Contains(s.TargetName, StringComparer.OrdinalIgnoreCase)).Select(s => s.InitiatorName));
                    if (fibreChannel && !serverMachines.Contains(machine.Name, StringComparer.OrdinalIgnoreCase))
                        seen.AddRange(machine.NetworkAdapters.Where(a => a.IsFibreChannel).Select(a => a.DeviceId));
                }
            }
            return seen.Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Whether a server holding a copy of the disk runs (the disk is online).</summary>
        public static bool IsOnline(EstateServerGroup group, EstateVirtualDisk disk)
        {
            return disk.ServerIds.Select(id => group.Servers.FirstOrDefault(s => s.Id == id))
                .Any(s => s != null && s.IsRunning && s.Machine?.IsReachable == true);
        }

        /// <summary>Whether every server holding a copy of the disk runs (its mirrors are up to date).</summary>
        public static bool IsHealthy(EstateServerGroup group, EstateVirtualDisk disk)
        {
            return disk.ServerIds.Count > 0 && disk.ServerIds.Select(id => group.Servers.FirstOrDefault(s => s.Id == id))
                .All(s => s != null && s.IsRunning && s.Machine?.IsReachable == true);
        }

        /// <summary>
        /// Shows a served virtual disk to a machine as a new disk (raw, online), known by the
        /// virtual disk's id as serial number and its SCSI device id; a disk already shown is left.
        /// </summary>
        public static void Present(EstateVirtualDisk disk, EstateMachine machine, string busType)
        {
            lock (machine.Sync)
            {
                if (machine.Disks.Any(d => string.Equals(d.UniqueId, disk.ScsiDeviceId, StringComparison.OrdinalIgnoreCase)))
                    return;
                machine.Disks.Add(new EstateDisk
                {
                    Number = machine.Disks.Count == 0 ? 0 : machine.Disks.Max(d => d.Number) + 1,
                    Size = disk.Size,
                    FriendlyName = "EvveVex Virtual Disk",
                    SerialNumber = disk.Id,
                    UniqueId = disk.ScsiDeviceId,
                    BusType = busType
                });
            }
        }

        /// <summary>
        /// The disks of the server's machine that can go into a pool: online, writable, not the
        /// boot disk, without partitions, not pooled yet and not a virtual disk of the group. Call
        /// under the group's lock.
        /// </summary>
        public static IList<EstateDisk> PoolableDisks(EstateServer server)
        {
            var machine = server.Machine;
            if (machine == null)
                return new List<EstateDisk>();
            var pooled = server.Pools.SelectMany(p => p.Disks.Keys).ToList();
            lock (machine.Sync)
            {
                return machine.Disks.Where(d => d.IsOnline && !d.IsReadOnly && !d.IsBoot && d.Partitions.Count == 0
                    && d.SerialNumber != null && !pooled.Contains(d.SerialNumber, StringComparer.OrdinalIgnoreCase)
                    && !server.Group.VirtualDisks.Any(v => v.Id.Equals(d.SerialNumber, StringComparison.OrdinalIgnoreCase))).ToList();
            }
        }

        /// <summary>
        /// The servers a new virtual disk goes on: the running server named
        /// <paramref name="serverName"/> when it has a pool, or, with no name, the first two
        /// running servers with a pool (the disk is then mirrored). Empty when none can hold it.
        /// Call under the group's lock.
        /// </summary>
        public static IList<EstateServer> PlaceDisk(EstateServerGroup group, string serverName)
        {
            var candidates = group.Servers.Where(s => s.IsRunning && s.Pools.Count > 0 && s.Machine?.IsReachable == true);
            if (string.IsNullOrWhiteSpace(serverName))
                return candidates.Take(2).ToList();
            return candidates.Where(s => IsNamed(s, serverName)).Take(1).ToList();
        }

        /// <summary>
        /// The servers a virtual disk is served to over their loopback: the server named
        /// <paramref name="serverName"/>, or every server with a copy when empty; null when a
        /// named server holds no copy. Call under the group's lock.
        /// </summary>
        public static IList<EstateServer> LoopTargets(EstateServerGroup group, EstateVirtualDisk disk, string serverName)
        {
            var holders = group.Servers.Where(s => disk.ServerIds.Contains(s.Id)).ToList();
            if (string.IsNullOrWhiteSpace(serverName))
                return holders;
            var named = group.Servers.Where(s => IsNamed(s, serverName)).ToList();
            return named.Count > 0 && named.All(holders.Contains) ? named : null;
        }

        /// <summary>
        /// Whether the server can serve disks to its own machine: over the null port (its build
        /// has one) or over its iSCSI loopback (set up by the port loop).
        /// </summary>
        public static bool CanLoop(EstateServer server, bool nullPort)
        {
            return nullPort ? server.ProductBuild != null && server.ProductBuild >= NullPortBuild : server.IscsiLoopback;
        }

        /// <summary>The folder the server backs its configuration up to: the one set, else Backup in its install folder.</summary>
        public static string BackupFolderOf(EstateServer server) => server.BackupFolder ?? Path.Combine(server.InstallPath, "Backup");

        /// <summary>Whether a folder can be written on the machine: on its system drive, a drive of its partitions, or a share.</summary>
        public static bool FolderUsable(EstateMachine machine, string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;
            if (path.StartsWith("\\\\"))
                return path.TrimStart('\\').Split('\\').Length >= 2;
            if (path.Length < 3 || path[1] != ':' || path[2] != '\\')
                return false;
            var drive = char.ToUpperInvariant(path[0]);
            lock (machine.Sync)
            {
                return char.ToUpperInvariant(machine.SystemDrive[0]) == drive
                    || machine.Disks.SelectMany(d => d.Partitions).Any(p => char.ToUpperInvariant(p.DriveLetter) == drive);
            }
        }

        /// <summary>
        /// Moves the server, with the users, hosts, virtual disks, templates and replications of
        /// its group, into <paramref name="group"/>. Call under both groups' locks.
        /// </summary>
        public static void Join(EstateServer server, EstateServerGroup group)
        {
            var old = server.Group;
            if (old == group)
                return;
            old.Servers.Remove(server);
            group.Servers.Add(server);
            server.Group = group;
            if (old.Servers.Count > 0)
                return;
            group.Users.AddRange(old.Users.Where(u => !group.Users.Any(g => SameAccount(g.Name, u.Name))));
            group.Clients.AddRange(old.Clients);
            group.VirtualDisks.AddRange(old.VirtualDisks);
            group.Templates.AddRange(old.Templates);
            group.Replications.AddRange(old.Replications);
        }

        private static string PhysicalNameOf(EstateNetworkAdapter adapter)
        {
            if (adapter.IsFibreChannel)
                return string.IsNullOrEmpty(adapter.DeviceId) ? null : adapter.DeviceId;
            try
            {
                return adapter.MacAddress.ToPrefixHyphenString();
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private static bool IsLocalAdministrator(EstateMachine machine, NetworkCredential credential)
        {
            lock (machine.Sync)
            {
                return machine.LocalUsers.Values.Any(u => SameAccount(".\\" + u.Name, credential.UserName)
                    && u.Password == credential.Password && u.Groups.Contains("Administrators"));
            }
        }

        // DOMAIN\user, user@domain or user.
        private static void Split(string account, out string domain, out string user)
        {
            user = account ?? string.Empty;
            domain = string.Empty;
            var slash = user.IndexOf('\\');
            if (slash >= 0)
            {
                domain = user.Substring(0, slash);
                user = user.Substring(slash + 1);
                return;
            }
            var at = user.IndexOf('@');
            if (at >= 0)
            {
                domain = user.Substring(at + 1);
                user = user.Substring(0, at);
            }
        }
    }
}
