// Stand-in: the EvveVex server (Executive API) data of server groups, servers and iSCSI sessions
// that the server proxy hands back, and how they are read from the estate's server groups.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using EvveVex.Executive;
using EvveVex.Executive.iSCSI;
using EvveVex.Executive.Scsi;

namespace EvveVex.Executive
{
    /// <summary>
    /// A server group as one of its servers reports it.
    /// </summary>
    public class ServerHostGroupData
    {
        public string Id { get; set; }

        /// <summary>Whether it is the group of the server the proxy is connected to (the others are its partner groups).</summary>
        public bool OurGroup { get; set; }

        /// <summary>Whether the group maps the mirror paths between its servers itself.</summary>
        public bool MirrorTrunkMappingEnabled { get; set; }
    }

    /// <summary>
    /// An EvveVex server of a group.
    /// </summary>
    public class ServerHostData
    {
        public string Id { get; set; }

        /// <summary>The id of the server's group.</summary>
        public string GroupId { get; set; }

        /// <summary>The full name of the server's machine.</summary>
        public string HostName { get; set; }

        /// <summary>The id of the host (client) the server runs on as a virtual machine; null when none.</summary>
        public string HypervisorHostId { get; set; }
    }

    /// <summary>
    /// An iSCSI session between two ports the group knows: from the initiator port (A) to the
    /// target port (B).
    /// </summary>
    public class iScsiSessionData
    {
        public string PortAId { get; set; }

        public string PortBId { get; set; }
    }
}

namespace EvveVex.SmartDeployment.Stubs.Estate
{
    /// <summary>
    /// Reads the Executive data of the estate's server groups. Call each under the group's lock.
    /// </summary>
    public static class ExecutiveApiReports
    {
        /// <summary>
        /// A port of a server as the group reports it: an iSCSI port with its portals (the
        /// addresses of the adapter behind it) and the adapter's connection name, or a Fibre
        /// Channel port.
        /// </summary>
        public static ServerScsiPortData Port(EstateServer server, EstateServerPort port)
        {
            ServerScsiPortData data;
            if (port.Type == ScsiPortType.iSCSI)
            {
                var adapter = ExecutiveRules.AdapterOf(server, port);
                data = new ServeriScsiPortData
                {
                    PortConfigInfo = new iScsiPortConfigInfo
                    {
                        PortalsConfig = (adapter?.Addresses.ToList() ?? new List<IPAddress>())
                            .Select(a => new iScsiPortalConfigInfo { Address = a.ToString() }).ToArray()
                    },
                    IdInfo = new ServerPortIdInfo { ConnectionName = adapter?.Name }
                };
            }
            else
            {
                data = new ServerFcPortData();
            }
            data.Id = port.Id;
            data.Alias = port.Alias;
            data.PortName = port.PortName;
            data.HostId = server.Id;
            data.PortType = port.Type;
            data.PhysicalName = port.PhysicalName;
            data.ServerPortProperties = new ServerPortProperties { Role = port.Role };
            return data;
        }

        /// <summary>The iSCSI ports of a registered host (its initiator names), known by the host's id and the name.</summary>
        public static IList<ScsiPortData> IscsiPorts(EstateClient client)
        {
            return client.Ports.Where(p => p.StartsWith("iqn.", StringComparison.OrdinalIgnoreCase))
                .Select(p => new ScsiPortData { Id = ClientPortId(client, p), Alias = p, PortName = p, HostId = client.Id, PortType = ScsiPortType.iSCSI })
                .ToList();
        }

        /// <summary>
        /// The iSCSI sessions of the group: the logins of its registered hosts' initiators to its
        /// servers' iSCSI ports, and the links from each running server's mirror ports to the
        /// ports of the other running servers they are connected to.
        /// </summary>
        public static IList<iScsiSessionData> IscsiSessions(EstateServerGroup group)
        {
            var sessions = new List<iScsiSessionData>();
            var targets = group.Servers.SelectMany(s => ExecutiveRules.ReadPorts(s)).Where(p => p.Type == ScsiPortType.iSCSI).ToList();
            foreach (var client in group.Clients)
            {
                var machine = ExecutiveRules.FindMachine(client.Name);
                if (machine == null || !machine.IsReachable)
                    continue;
                lock (machine.Sync)
                {
                    foreach (var login in machine.IscsiSessions.Where(s => client.Ports.Contains(s.InitiatorName, StringComparer.OrdinalIgnoreCase)))
                    {
                        var target = targets.FirstOrDefault(p => p.PortName.Equals(login.TargetName, StringComparison.OrdinalIgnoreCase));
                        if (target != null)
                            sessions.Add(new iScsiSessionData { PortAId = ClientPortId(client, login.InitiatorName), PortBId = target.Id });
                    }
                }
            }
            foreach (var server in group.Servers.Where(s => s.IsRunning))
            {
                var mirrorPorts = ExecutiveRules.ReadPorts(server).Where(p => p.Role.HasFlag(PortRole.Mirror)).ToList();
                foreach (var physicalName in server.MirrorConnections)
                {
                    var partner = ExecutiveRules.FindPort(group, physicalName, out var owner);
                    if (partner == null || owner == server || !owner.IsRunning)
                        continue;
                    sessions.AddRange(mirrorPorts.Select(p => new iScsiSessionData { PortAId = p.Id, PortBId = partner.Id }));
                }
            }
            return sessions;
        }

        private static string ClientPortId(EstateClient client, string portName) => client.Id + "/" + portName.ToLowerInvariant();
    }
}
