// Stand-in: the connection to the EvveVex server API of a server group through one of its
// servers, and the storage part of it that reads the groups, servers, hosts, iSCSI ports and
// sessions, all from the estate's server groups through ExecutiveRules.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel;
using EvveVex.Executive;
using EvveVex.Executive.Scsi;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Common.Executive
{
    /// <summary>
    /// A connection to the EvveVex server of a machine. Connections are kept, one for each
    /// machine name and account, until DisconnectAll; a kept connection whose server has gone
    /// (its machine restarted or is down, or its service stopped) is faulted and Connect makes a
    /// new one.
    /// </summary>
    public class ServiceProxy
    {
        private static readonly Dictionary<string, ServiceProxy> Connections = new Dictionary<string, ServiceProxy>(StringComparer.OrdinalIgnoreCase);

        private ServiceProxy(ExecutiveSession session)
        {
            StorageProxy = new StorageProxy(session);
        }

        /// <summary>
        /// The storage part of the API: groups, servers, hosts, ports and sessions.
        /// </summary>
        public StorageProxy StorageProxy { get; }

        /// <summary>
        /// The connection to the EvveVex server of <paramref name="host"/> with
        /// <paramref name="credential"/> (the caller's own account when null): the one kept for
        /// them while it works, else a new one. Throws as ExecutiveRules.Connect does (COMException
        /// for an unknown machine, EndpointNotFoundException where no server runs,
        /// UnauthorizedAccessException for an account the group does not let in).
        /// </summary>
        public static ServiceProxy Connect(string host, NetworkCredential credential)
        {
            var key = (host ?? string.Empty) + "\n" + credential?.Domain + "\\" + credential?.UserName + "\n" + credential?.Password;
            lock (Connections)
            {
                if (Connections.TryGetValue(key, out var kept) && kept.StorageProxy.IsUsable)
                    return kept;
            }
            var proxy = new ServiceProxy(ExecutiveRules.Connect(host, credential));
            lock (Connections)
            {
                Connections[key] = proxy;
            }
            return proxy;
        }

        /// <summary>
        /// Closes every kept connection; a call through one of them afterwards throws
        /// CommunicationObjectAbortedException.
        /// </summary>
        public static void DisconnectAll()
        {
            lock (Connections)
            {
                foreach (var proxy in Connections.Values)
                    proxy.StorageProxy.Close();
                Connections.Clear();
            }
        }
    }

    /// <summary>
    /// Reads the server group of the connected server and its partner groups (the groups its
    /// replications go to). Each call throws CommunicationObjectFaultedException when the server
    /// has gone since the connection was made.
    /// </summary>
    public class StorageProxy
    {
        private readonly ExecutiveSession _session;

        private readonly int _rebootCount;

        private bool _closed;

        internal StorageProxy(ExecutiveSession session)
        {
            _session = session;
            _rebootCount = session.Machine.RebootCount;
        }

        /// <summary>Whether the connection is open and its server has not gone since it was made.</summary>
        internal bool IsUsable => !_closed && _session.Machine.IsReachable && _session.Machine.RebootCount == _rebootCount
            && ExecutiveRules.RunningServer(_session.Machine.Name) == _session.Server;

        /// <summary>The group of the connected server (OurGroup) and its partner groups.</summary>
        public ServerHostGroupData[] GetServerGroups()
        {
            var groups = Groups();
            return groups.Select(g =>
            {
                lock (g.Sync)
                {
                    return new ServerHostGroupData { Id = g.Id, OurGroup = g == groups[0], MirrorTrunkMappingEnabled = g.MirrorTrunkMappingEnabled };
                }
            }).ToArray();
        }

        /// <summary>The servers of those groups.</summary>
        public ServerHostData[] GetServers()
        {
            return Groups().SelectMany(g =>
            {
                lock (g.Sync)
                {
                    return g.Servers.Select(s => new ServerHostData { Id = s.Id, GroupId = g.Id, HostName = ExecutiveRules.HostName(s), HypervisorHostId = s.HypervisorHostId }).ToList();
                }
            }).ToArray();
        }

        /// <summary>The hosts registered with those groups.</summary>
        public ClientHostData[] GetClients()
        {
            return Groups().SelectMany(g =>
            {
                lock (g.Sync)
                {
                    return g.Clients.Select(c => new ClientHostData { Id = c.Id }).ToList();
                }
            }).ToArray();
        }

        /// <summary>
        /// The iSCSI ports of those groups: their servers' ports (ServeriScsiPortData) and their
        /// registered hosts' initiator ports.
        /// </summary>
        public ScsiPortData[] GetiScsiPorts()
        {
            return Groups().SelectMany(g =>
            {
                lock (g.Sync)
                {
                    var ports = g.Servers.SelectMany(s => ExecutiveRules.ReadPorts(s).Where(p => p.Type == ScsiPortType.iSCSI)
                        .Select(p => (ScsiPortData)ExecutiveApiReports.Port(s, p))).ToList();
                    ports.AddRange(g.Clients.SelectMany(ExecutiveApiReports.IscsiPorts));
                    return ports;
                }
            }).ToArray();
        }

        /// <summary>The iSCSI sessions of those groups (host logins and mirror links).</summary>
        public iScsiSessionData[] GetiScsiSessions()
        {
            return Groups().SelectMany(g =>
            {
                lock (g.Sync)
                {
                    return ExecutiveApiReports.IscsiSessions(g);
                }
            }).ToArray();
        }

        internal void Close() => _closed = true;

        // The connected server's group first, then the groups of the estate whose alias a
        // replication of it names.
        private IList<EstateServerGroup> Groups()
        {
            if (_closed)
                throw new CommunicationObjectAbortedException("The connection to the EvveVex server was closed.");
            if (!IsUsable)
                throw new CommunicationObjectFaultedException($"The connection to the EvveVex server of {_session.Machine.Name} is in the Faulted state.");
            var own = _session.Group;
            List<string> partners;
            lock (own.Sync)
            {
                partners = own.Replications.Select(r => r.PartnerGroup).Where(p => !string.IsNullOrEmpty(p)).ToList();
            }
            var groups = new List<EstateServerGroup> { own };
            groups.AddRange(Estate.Current.Machines.Select(m => m.EvveVex.Server?.Group)
                .Where(g => g != null && g != own && partners.Contains(g.Alias ?? string.Empty, StringComparer.OrdinalIgnoreCase)).Distinct());
            return groups;
        }
    }
}
