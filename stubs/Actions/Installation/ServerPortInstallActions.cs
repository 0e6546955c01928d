// Stand-in: the actions library's changes to the SCSI ports of EvveVex servers and to the hosts
// they serve (port names, roles and target names, loopback, rescan, mirror connections, iSCSI
// logins of hosts, host registration, preferred servers, hypervisor hosts), made on the in-memory
// estate.
using System;
using System.Linq;
using EvveVex.Executive;
using EvveVex.Executive.Scsi;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.Installation
{
    /// <summary>
    /// Gives the iSCSI port <see cref="PhysicalName"/> of the server <see cref="ServerName"/> of
    /// the group of ComputerName the target name iqn.2000-08.com.evvevex:&lt;server&gt;-&lt;port&gt;
    /// (lower case, other characters than letters, digits, '.', '-' and ':' as '-'); Failed when
    /// the server has no such iSCSI port or another port of the group has that name.
    /// </summary>
    public class ServerPortIqnInstallAction : RemoteAction<RemoteActionResult>
    {
        public string PhysicalName { get; set; }

        public string PortName { get; set; }

        public string ServerName { get; set; }

        public override RemoteActionResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            var suffix = new string($"{ServerName}-{PortName}".ToLowerInvariant()
                .Select(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == ':' ? c : '-').ToArray());
            var iqn = "iqn.2000-08.com.evvevex:" + suffix;
            lock (session.Group.Sync)
            {
                var port = ExecutiveRules.Match(session.Group, ServerName)
                    .SelectMany(ExecutiveRules.ReadPorts)
                    .FirstOrDefault(p => p.Type == ScsiPortType.iSCSI && ExecutiveRules.SamePhysicalName(p.PhysicalName, PhysicalName));
                var taken = session.Group.Servers.SelectMany(s => s.Ports).Any(p => p != port && iqn.Equals(p.PortName, StringComparison.OrdinalIgnoreCase));
                if (port == null || string.IsNullOrWhiteSpace(PortName) || taken)
                    return new RemoteActionResult { State = ResultState.Failed };
                port.PortName = iqn;
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Gives the port <see cref="PhysicalName"/> of a server of the group of ComputerName the alias
    /// <see cref="Alias"/> and <see cref="Description"/>; Failed when no server has the port or the
    /// alias is empty.
    /// </summary>
    public class ServerPortNameInstallAction : RemoteAction<RemoteActionResult>
    {
        public string PhysicalName { get; set; }

        public string Alias { get; set; }

        public string Description { get; set; }

        public override RemoteActionResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            lock (session.Group.Sync)
            {
                var port = ExecutiveRules.FindPort(session.Group, PhysicalName, out _);
                if (port == null || string.IsNullOrWhiteSpace(Alias))
                    return new RemoteActionResult { State = ResultState.Failed };
                port.Alias = Alias;
                port.Description = Description;
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Whether the port role was set.
    /// </summary>
    public class ServerPortRoleInstallResult : RemoteActionResult
    {
    }

    /// <summary>
    /// Gives the port <see cref="PhysicalName"/> of a server of the group of ComputerName the role
    /// <see cref="PortRole"/>; Failed when no server has the port.
    /// </summary>
    public class ServerPortRoleInstallAction : RemoteAction<ServerPortRoleInstallResult>
    {
        public string PhysicalName { get; set; }

        public PortRole PortRole { get; set; }

        public override ServerPortRoleInstallResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            lock (session.Group.Sync)
            {
                var port = ExecutiveRules.FindPort(session.Group, PhysicalName, out _);
                if (port == null)
                    return new ServerPortRoleInstallResult { State = ResultState.Failed };
                port.Role = PortRole;
            }
            return new ServerPortRoleInstallResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Whether the loopback was set up.
    /// </summary>
    public class PortLoopInstallResult : RemoteActionResult
    {
    }

    /// <summary>
    /// Logs the iSCSI initiator of the machine of the server <see cref="ServerName"/> (every
    /// server when empty) of the group of ComputerName in to the server's first front-end iSCSI
    /// port, for good, so that the server can serve disks to its own machine; Failed when a server
    /// has no front-end iSCSI port (the others are set up).
    /// </summary>
    public class PortLoopInstallAction : RemoteAction<PortLoopInstallResult>
    {
        public string ServerName { get; set; }

        public override PortLoopInstallResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            var passed = true;
            lock (session.Group.Sync)
            {
                var servers = ExecutiveRules.Match(session.Group, ServerName);
                passed = servers.Count > 0;
                foreach (var server in servers)
                {
                    var port = ExecutiveRules.FrontEndIscsiPort(server);
                    var machine = server.Machine;
                    if (port == null || machine == null)
                    {
                        passed = false;
                        continue;
                    }
                    var portal = ExecutiveRules.AdapterOf(server, port)?.Addresses.FirstOrDefault()?.ToString() ?? machine.Name;
                    lock (machine.Sync)
                    {
                        var initiator = machine.GetIscsiInitiatorName();
                        if (!machine.IscsiSessions.Any(s => port.PortName.Equals(s.TargetName, StringComparison.OrdinalIgnoreCase) && initiator.Equals(s.InitiatorName, StringComparison.OrdinalIgnoreCase)))
                            machine.IscsiSessions.Add(new EstateIscsiSession { TargetName = port.PortName, TargetPortal = portal, InitiatorName = initiator, IsPersistent = true });
                    }
                    server.IscsiLoopback = true;
                }
            }
            return new PortLoopInstallResult { State = StateOf(passed) };
        }
    }

    /// <summary>
    /// Makes the server <see cref="ServerId"/> (id or name) of the group of ComputerName look for
    /// its ports again (it then has one for each adapter of its machine); Failed when the group
    /// has no such server or its machine cannot be reached.
    /// </summary>
    public class RescanPortsInstallAction : RemoteAction<RemoteActionResult>
    {
        public string ServerId { get; set; }

        public override RemoteActionResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            lock (session.Group.Sync)
            {
                var server = ExecutiveRules.FindServer(session.Group, ServerId);
                if (server?.Machine?.IsReachable != true)
                    return new RemoteActionResult { State = ResultState.Failed };
                ExecutiveRules.ReadPorts(server);
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Connects the mirror ports of the server <see cref="ServerId"/> of the group of ComputerName
    /// to the mirror ports of the group's other servers, both ways; Failed when the server has no
    /// mirror port or no other server has one.
    /// </summary>
    public class ConnectMirrorPortsAction : RemoteAction<RemoteActionResult>
    {
        public string ServerId { get; set; }

        public override RemoteActionResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            lock (session.Group.Sync)
            {
                var server = ExecutiveRules.FindServer(session.Group, ServerId);
                if (server == null)
                    return new RemoteActionResult { State = ResultState.Failed };
                var own = ExecutiveRules.ReadPorts(server).Where(p => p.Role.HasFlag(PortRole.Mirror)).ToList();
                var others = session.Group.Servers.Where(s => s != server)
                    .Select(s => new { Server = s, Ports = ExecutiveRules.ReadPorts(s).Where(p => p.Role.HasFlag(PortRole.Mirror)).ToList() })
                    .Where(o => o.Ports.Count > 0).ToList();
                if (own.Count == 0 || others.Count == 0)
                    return new RemoteActionResult { State = ResultState.Failed };
                foreach (var other in others)
                {
                    server.MirrorConnections.UnionWith(other.Ports.Select(p => p.PhysicalName));
                    other.Server.MirrorConnections.UnionWith(own.Select(p => p.PhysicalName));
                }
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Logs the iSCSI initiator of ComputerName in, for good, to the EvveVex server ports that
    /// listen on the addresses <see cref="IscsiTargets"/>; Failed when no running server has a
    /// front-end iSCSI port on one of them (the others are logged in to).
    /// </summary>
    public class ConnectToIscsiTargetAction : RemoteAction<RemoteActionResult>
    {
        public string[] IscsiTargets { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            var passed = true;
            foreach (var address in IscsiTargets ?? new string[0])
            {
                var target = Estate.Current.Machines.Select(m => m.EvveVex.Server).Where(s => s != null && s.IsRunning)
                    .Select(s =>
                    {
                        lock (s.Group.Sync)
                        {
                            return ExecutiveRules.ReadPorts(s).FirstOrDefault(p => p.Type == ScsiPortType.iSCSI && p.Role.HasFlag(PortRole.Frontend)
                                && ExecutiveRules.AdapterOf(s, p)?.Addresses.Any(a => a.ToString() == address) == true);
                        }
                    })
                    .FirstOrDefault(p => p != null);
                if (target == null)
                {
                    passed = false;
                    continue;
                }
                lock (machine.Sync)
                {
                    var initiator = machine.GetIscsiInitiatorName();
                    if (!machine.IscsiSessions.Any(s => target.PortName.Equals(s.TargetName, StringComparison.OrdinalIgnoreCase) && address == s.TargetPortal))
                        machine.IscsiSessions.Add(new EstateIscsiSession { TargetName = target.PortName, TargetPortal = address, InitiatorName = initiator, IsPersistent = true });
                }
            }
            return new RemoteActionResult { State = StateOf(passed) };
        }
    }

    /// <summary>
    /// The host registered.
    /// </summary>
    public class RegisterClientInstallResult : RemoteActionResult
    {
        /// <summary>The host; null when it was not registered.</summary>
        public ClientHostData Client { get; set; }
    }

    /// <summary>
    /// Registers the host <see cref="Name"/> with its SCSI ports <see cref="Ports"/> (iSCSI names,
    /// WWPNs) in the server group of ComputerName; a host of that name there already gets the
    /// ports it lacks. Failed when the Credential lacks the Owners role, the name is empty or a
    /// port is another host's.
    /// </summary>
    public class RegisterClientInstallAction : RemoteAction<RegisterClientInstallResult>
    {
        public string Name { get; set; }

        public string[] Ports { get; set; }

        public override RegisterClientInstallResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            var ports = (Ports ?? new string[0]).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
            lock (session.Group.Sync)
            {
                var client = session.Group.Clients.FirstOrDefault(c => ExecutiveRules.SameHost(c.Name, Name));
                var taken = session.Group.Clients.Where(c => c != client).SelectMany(c => c.Ports).Any(p => ports.Contains(p, StringComparer.OrdinalIgnoreCase));
                if (!session.HasRole(ExecutiveRules.OwnersRole) || string.IsNullOrWhiteSpace(Name) || taken)
                    return new RegisterClientInstallResult { State = ResultState.Failed };
                if (client == null)
                    session.Group.Clients.Add(client = new EstateClient { Name = Name });
                client.Ports.AddRange(ports.Where(p => !client.Ports.Contains(p, StringComparer.OrdinalIgnoreCase)));
                return new RegisterClientInstallResult { State = ResultState.Success, Client = new ClientHostData { Id = client.Id } };
            }
        }
    }

    /// <summary>
    /// Makes the server <see cref="ServerId"/> a preferred server of the host <see cref="ClientId"/>
    /// in the group of ComputerName; Failed when the group has not both.
    /// </summary>
    public class ClientPreferredServerInstallAction : RemoteAction<RemoteActionResult>
    {
        public string ServerId { get; set; }

        public string ClientId { get; set; }

        public override RemoteActionResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            lock (session.Group.Sync)
            {
                var server = ExecutiveRules.FindServer(session.Group, ServerId);
                var client = ExecutiveRules.FindClient(session.Group, ClientId);
                if (server == null || client == null)
                    return new RemoteActionResult { State = ResultState.Failed };
                client.PreferredServerIds.Add(server.Id);
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Records that the server <see cref="ServerId"/> runs as a virtual machine on the host
    /// <see cref="ClientId"/> of the group of ComputerName; Failed when the group has not both.
    /// </summary>
    public class HypervisorHostInstallAction : RemoteAction<RemoteActionResult>
    {
        public string ServerId { get; set; }

        public string ClientId { get; set; }

        public override RemoteActionResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            lock (session.Group.Sync)
            {
                var server = ExecutiveRules.FindServer(session.Group, ServerId);
                var client = ExecutiveRules.FindClient(session.Group, ClientId);
                if (server == null || client == null)
                    return new RemoteActionResult { State = ResultState.Failed };
                server.HypervisorHostId = client.Id;
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }
}
