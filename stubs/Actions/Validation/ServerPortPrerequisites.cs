// Stand-in: the actions library's checks of the SCSI ports of an EvveVex server group and of the
// hosts logged in to it (ports presented, port roles, loopback ports, host connections), on the
// in-memory estate.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EvveVex.Executive;
using EvveVex.Executive.Scsi;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.Validation
{
    /// <summary>
    /// The ports found: the servers' ports, every SCSI port the group sees, and the asked ports
    /// that are missing.
    /// </summary>
    public class PortPresentedResult : RemoteActionResult
    {
        /// <summary>The ports of the group's servers (iSCSI ports with their portals, Fibre Channel ports).</summary>
        public ServerScsiPortData[] ActualPorts { get; set; }

        /// <summary>The servers' ports and the host ports seen or registered (HostId empty for a host port not registered).</summary>
        public ScsiPortData[] AllPorts { get; set; }

        /// <summary>The names of <see cref="PortPresentedPrerequisite.PhysicalNameList"/> no server has.</summary>
        public string[] MissingPorts { get; set; }
    }

    /// <summary>
    /// Whether the servers of the group of ComputerName present every port of
    /// <see cref="PhysicalNameList"/> (MAC addresses in any writing, WWPNs). Reads the ports up to
    /// <see cref="RetryCount"/> more times, <see cref="SleepSeconds"/> apart, while some are
    /// missing, and reports what it found last.
    /// </summary>
    public class PortPresentedPrerequisite : RemoteAction<PortPresentedResult>
    {
        public string[] PhysicalNameList { get; set; }

        public int RetryCount { get; set; }

        public int SleepSeconds { get; set; }

        public override PortPresentedResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            for (var attempt = 0; ; attempt++)
            {
                var result = Read(session.Group);
                if (result.MissingPorts.Length == 0 || attempt >= RetryCount)
                {
                    result.State = StateOf(result.MissingPorts.Length == 0);
                    return result;
                }
                Thread.Sleep(TimeSpan.FromSeconds(Math.Max(SleepSeconds, 0)));
            }
        }

        private PortPresentedResult Read(EstateServerGroup group)
        {
            lock (group.Sync)
            {
                var serverPorts = new List<ServerScsiPortData>();
                foreach (var server in group.Servers)
                {
                    serverPorts.AddRange(ExecutiveRules.ReadPorts(server).Select(port => ExecutiveApiReports.Port(server, port)));
                }
                var hostPorts = group.Clients.SelectMany(c => c.Ports.Select(p => new ScsiPortData { PortName = p, HostId = c.Id, PortType = TypeOf(p) })).ToList();
                hostPorts.AddRange(ExecutiveRules.SeenInitiators(group)
                    .Where(p => !hostPorts.Any(h => h.PortName.Equals(p, StringComparison.OrdinalIgnoreCase)))
                    .Select(p => new ScsiPortData { PortName = p, HostId = string.Empty, PortType = TypeOf(p) }));
                return new PortPresentedResult
                {
                    ActualPorts = serverPorts.ToArray(),
                    AllPorts = serverPorts.Cast<ScsiPortData>().Concat(hostPorts).ToArray(),
                    MissingPorts = (PhysicalNameList ?? new string[0])
                        .Where(n => !serverPorts.Any(p => ExecutiveRules.SamePhysicalName(p.PhysicalName, n))).ToArray()
                };
            }
        }

        private static ScsiPortType TypeOf(string portName) =>
            portName.StartsWith("iqn.", StringComparison.OrdinalIgnoreCase) ? ScsiPortType.iSCSI : ScsiPortType.FibreChannel;
    }

    /// <summary>
    /// Whether the port role can be set.
    /// </summary>
    public class ServerPortRoleResult : RemoteActionResult
    {
    }

    /// <summary>
    /// Whether a server of the group of ComputerName has the port <see cref="PhysicalName"/>,
    /// so that it can be given <see cref="PortRole"/>.
    /// </summary>
    public class ServerPortRolePrerequisite : RemoteAction<ServerPortRoleResult>
    {
        public string PhysicalName { get; set; }

        public PortRole PortRole { get; set; }

        public override ServerPortRoleResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            lock (session.Group.Sync)
            {
                return new ServerPortRoleResult { State = StateOf(ExecutiveRules.FindPort(session.Group, PhysicalName, out _) != null) };
            }
        }
    }

    /// <summary>
    /// Whether the loopback can be set up.
    /// </summary>
    public class PortLoopResult : RemoteActionResult
    {
    }

    /// <summary>
    /// Whether each server of the group of ComputerName named <see cref="ServerName"/> (all when
    /// empty) can log its machine in to its own front-end iSCSI port (it has one), or does.
    /// </summary>
    public class PortLoopPrerequisite : RemoteAction<PortLoopResult>
    {
        public string ServerName { get; set; }

        public override PortLoopResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            lock (session.Group.Sync)
            {
                var servers = ExecutiveRules.Match(session.Group, ServerName);
                var passed = servers.Count > 0 && servers.All(s => s.IscsiLoopback || ExecutiveRules.FrontEndIscsiPort(s) != null);
                return new PortLoopResult { State = StateOf(passed) };
            }
        }
    }

    /// <summary>
    /// The hosts that are not logged in.
    /// </summary>
    public class ClientConnectionResult : RemoteActionResult
    {
        /// <summary>Names of the hosts served by a server that are not logged in to it.</summary>
        public List<string> NotConnectedClients { get; set; }
    }

    /// <summary>
    /// Whether every host served a virtual disk by the server <see cref="ServerId"/> (id or name;
    /// every running server of the group of ComputerName when empty) is logged in to that server.
    /// </summary>
    public class ClientConnectionPrerequisite : RemoteAction<ClientConnectionResult>
    {
        public string ServerId { get; set; }

        public override ClientConnectionResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            var group = session.Group;
            lock (group.Sync)
            {
                var servers = string.IsNullOrWhiteSpace(ServerId)
                    ? group.Servers.Where(s => s.IsRunning).ToList()
                    : group.Servers.Where(s => ExecutiveRules.IsNamed(s, ServerId)).ToList();
                if (servers.Count == 0)
                    return new ClientConnectionResult { State = ResultState.Failed, NotConnectedClients = new List<string>() };
                var notConnected = group.Clients.Where(c => servers.Any(s =>
                        group.VirtualDisks.Any(d => d.ServedTo.Contains(c.Id) && d.ServerIds.Contains(s.Id))
                        && !ExecutiveRules.IsConnected(c, s)))
                    .Select(c => c.Name).ToList();
                return new ClientConnectionResult { State = StateOf(notConnected.Count == 0), NotConnectedClients = notConnected };
            }
        }

        /// <summary>
        /// Checks until the result has <paramref name="state"/> or <paramref name="timeout"/> has
        /// passed, and gives the last result.
        /// </summary>
        public ClientConnectionResult WaitResultState(ResultState state, TimeSpan timeout) => ExecutiveRules.Wait(Execute, state, timeout);
    }
}
