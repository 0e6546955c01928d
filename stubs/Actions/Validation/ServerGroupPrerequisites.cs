// Stand-in: the actions library's checks of EvveVex servers and their server group (connection,
// group data, installed server, product type, DcsAdmin password, users and roles, certificates,
// pairing, host names, VASA provider sync), on the in-memory estate.
using System;
using System.Collections.Generic;
using System.Linq;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.Validation
{
    /// <summary>
    /// The server group reached.
    /// </summary>
    public class ExecutiveConnectionResult : RemoteActionResult
    {
        public ServerGroupData ServerGroup { get; set; }
    }

    /// <summary>
    /// Connects to the server group through the EvveVex server of ComputerName and reports the
    /// group. Throws when it cannot connect: the machine cannot be reached (COMException), runs
    /// no EvveVex server or its service is stopped (EndpointNotFoundException), or the group does
    /// not let the credential in (UnauthorizedAccessException).
    /// </summary>
    public class ExecutiveConnectionPrerequisite : RemoteAction<ExecutiveConnectionResult>
    {
        public override ExecutiveConnectionResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            lock (session.Group.Sync)
            {
                return new ExecutiveConnectionResult { State = ResultState.Success, ServerGroup = ExecutiveReports.GroupData(session.Group) };
            }
        }
    }

    /// <summary>
    /// The server group and its servers.
    /// </summary>
    public class CollectDataResult : RemoteActionResult
    {
        public ServerGroupData ServerGroup { get; set; }

        /// <summary>The servers: the one reached first, then the others in the order they joined the group.</summary>
        public List<ServerData> Servers { get; set; }
    }

    /// <summary>
    /// Reads the server group of the EvveVex server of ComputerName and its servers (connects as
    /// ExecutiveConnectionPrerequisite).
    /// </summary>
    public class CollectDataPrerequisite : RemoteAction<CollectDataResult>
    {
        public override CollectDataResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            lock (session.Group.Sync)
            {
                return new CollectDataResult
                {
                    State = ResultState.Success,
                    ServerGroup = ExecutiveReports.GroupData(session.Group),
                    Servers = session.Group.Servers.OrderBy(s => s == session.Server ? 0 : 1).Select(s => new ServerData
                    {
                        Id = s.Id,
                        HostName = ExecutiveRules.HostName(s),
                        ProductBuild = s.ProductBuild?.ToString(),
                        ProductType = s.ProductType
                    }).ToList()
                };
            }
        }
    }

    /// <summary>
    /// The EvveVex server found: its build (null when none is installed) and install folder.
    /// </summary>
    public class ExecutiveResult : RemoteActionResult
    {
        public Version ActualBuildNumber { get; set; }

        public string InstallPath { get; set; }
    }

    /// <summary>
    /// Whether an EvveVex server of at least <see cref="BuildNumber"/> and product version
    /// <see cref="Version"/> (its build's major number less five, and its minor number) is
    /// installed on ComputerName; Failed when none is.
    /// </summary>
    public class ExecutivePrerequisite : RemoteAction<ExecutiveResult>
    {
        public Version Version { get; set; }

        public Version BuildNumber { get; set; }

        public override ExecutiveResult Execute()
        {
            var machine = Connect();
            EstateServer server;
            lock (machine.Sync)
            {
                server = machine.EvveVex.Server;
            }
            if (server?.ProductBuild == null)
                return new ExecutiveResult { State = ResultState.Failed };
            var build = server.ProductBuild;
            var version = new Version(Math.Max(build.Major - 5, 0), Math.Max(build.Minor, 0));
            var passed = (BuildNumber == null || build >= BuildNumber) && (Version == null || version >= Version);
            return new ExecutiveResult { State = StateOf(passed), ActualBuildNumber = build, InstallPath = server.InstallPath };
        }
    }

    /// <summary>
    /// Whether the EvveVex server of ComputerName is of one of <see cref="ProductTypes"/>
    /// (Standard, VSAN...; without case).
    /// </summary>
    public class ExecutiveProductPrerequisite : RemoteAction<RemoteActionResult>
    {
        public string[] ProductTypes { get; set; }

        public override RemoteActionResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            var passed = (ProductTypes ?? new string[0]).Contains(session.Server.ProductType, StringComparer.OrdinalIgnoreCase);
            return new RemoteActionResult { State = StateOf(passed) };
        }
    }

    /// <summary>
    /// Whether the DcsAdmin password was right.
    /// </summary>
    public class ExecutivePasswordResult : RemoteActionResult
    {
    }

    /// <summary>
    /// Whether <see cref="Password"/> is the password of the DcsAdmin account of ComputerName.
    /// </summary>
    public class ExecutivePasswordPrerequisite : RemoteAction<ExecutivePasswordResult>
    {
        public string Password { get; set; }

        public override ExecutivePasswordResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                var passed = machine.LocalUsers.TryGetValue(ExecutiveRules.DcsAdmin, out var user) && user.Password == Password;
                return new ExecutivePasswordResult { State = StateOf(passed) };
            }
        }
    }

    /// <summary>
    /// Whether the caller's own account is, or can be made, a user of the server group.
    /// </summary>
    public class CurrentUserResult : RemoteActionResult
    {
    }

    /// <summary>
    /// Whether the account the caller runs as can be added to the server group of ComputerName
    /// with the Credential (an account with the Owners role), or is a user of it already.
    /// </summary>
    public class CurrentUserPrerequisite : RemoteAction<CurrentUserResult>
    {
        public override CurrentUserResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            lock (session.Group.Sync)
            {
                var passed = session.HasRole(ExecutiveRules.OwnersRole)
                    || session.Group.Users.Any(u => ExecutiveRules.SameAccount(u.Name, ExecutiveRules.CurrentUser));
                return new CurrentUserResult { State = StateOf(passed) };
            }
        }
    }

    /// <summary>
    /// Whether the account of Credential (the caller's own when empty) has the role
    /// <see cref="UserRoleId"/> in the server group of ComputerName; administrators of the
    /// server's machine have every role.
    /// </summary>
    public class UserInRolePrerequisite : RemoteAction<RemoteActionResult>
    {
        public string UserRoleId { get; set; }

        public override RemoteActionResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            return new RemoteActionResult { State = StateOf(session.HasRole(UserRoleId)) };
        }
    }

    /// <summary>
    /// Whether the EvveVex certificate is on the machine or can be added.
    /// </summary>
    public class CertificateResult : RemoteActionResult
    {
    }

    /// <summary>
    /// Whether the EvveVex publisher certificate can be added to the trusted publishers of
    /// ComputerName: what that takes is that the machine is reached with the credential (an
    /// unknown machine or a wrong credential throws).
    /// </summary>
    public class CertificatePrerequisite : RemoteAction<CertificateResult>
    {
        public override CertificateResult Execute()
        {
            Connect();
            return new CertificateResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Whether the certificate authority was found (the name as the callers write it).
    /// </summary>
    public class CertificatAuthorityeResult : RemoteActionResult
    {
    }

    /// <summary>
    /// Whether the trusted root authorities of ComputerName hold the certificate of
    /// <see cref="Thumbprint"/> (hex, without case and spaces).
    /// </summary>
    public class CertificateAuthorityPrerequisite : RemoteAction<CertificatAuthorityeResult>
    {
        public string Thumbprint { get; set; }

        public override CertificatAuthorityeResult Execute()
        {
            var machine = Connect();
            var thumbprint = (Thumbprint ?? string.Empty).Replace(" ", string.Empty);
            lock (machine.Sync)
            {
                var passed = thumbprint.Length > 0 && machine.EvveVex.Certificates.Any(c => c.Store.Equals("Root", StringComparison.OrdinalIgnoreCase)
                    && thumbprint.Equals(c.Thumbprint, StringComparison.OrdinalIgnoreCase));
                return new CertificatAuthorityeResult { State = StateOf(passed) };
            }
        }
    }

    /// <summary>
    /// Whether the servers can be paired.
    /// </summary>
    public class PairResult : RemoteActionResult
    {
    }

    /// <summary>
    /// Whether the EvveVex server of ComputerName and that of <see cref="Partner"/> can be put in
    /// one server group (see PairInstallAction), or are in one already.
    /// </summary>
    public class PairPrerequisite : RemoteAction<PairResult>
    {
        public string Partner { get; set; }

        public override PairResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            var partner = ExecutiveRules.RunningServer(Partner);
            return new PairResult { State = StateOf(partner != null && ExecutiveRules.CanPair(session.Server, partner)) };
        }
    }

    /// <summary>
    /// The host name of the machine reached at the address.
    /// </summary>
    public class IPHostVerificationResult : RemoteActionResult
    {
        /// <summary>The full name of the machine reached.</summary>
        public string DeploymentId { get; set; }
    }

    /// <summary>
    /// Reaches the machine at the address ComputerName and tells its name; passes when it runs an
    /// EvveVex server.
    /// </summary>
    public class IPHostVerificationPrerequisite : RemoteAction<IPHostVerificationResult>
    {
        /// <summary>
        /// Whether two host names are of one host: equal without case, or, where one is a short
        /// name, equal in their first label.
        /// </summary>
        public static bool CheckIfHostNamesAreSame(string first, string second) => ExecutiveRules.SameHost(first, second);

        public override IPHostVerificationResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                return new IPHostVerificationResult { State = StateOf(machine.EvveVex.Server != null), DeploymentId = machine.FullyQualifiedName };
            }
        }
    }

    /// <summary>
    /// The nodes of the VASA provider.
    /// </summary>
    public class IsSyncPossibleResult : RemoteActionResult
    {
        public string[] NodeNames { get; set; }
    }

    /// <summary>
    /// Whether the VASA provider of ComputerName runs on <see cref="Port"/> and can synchronize:
    /// every one of its nodes is reached and runs its provider on that port. Reports the nodes.
    /// </summary>
    public class IsSyncPossiblePrerequisite : RemoteAction<IsSyncPossibleResult>
    {
        public ushort Port { get; set; }

        public override IsSyncPossibleResult Execute()
        {
            var machine = Connect();
            string[] nodes;
            lock (machine.Sync)
            {
                var provider = machine.EvveVex.VasaProvider;
                if (provider == null || !provider.IsRunning || provider.Port != Port)
                    return new IsSyncPossibleResult { State = ResultState.Failed, NodeNames = new string[0] };
                nodes = provider.Nodes.ToArray();
            }
            var passed = nodes.All(n =>
            {
                var node = ExecutiveRules.FindMachine(n);
                if (node == null || !node.IsReachable)
                    return false;
                lock (node.Sync)
                {
                    var provider = node.EvveVex.VasaProvider;
                    return provider != null && provider.IsRunning && provider.Port == Port;
                }
            });
            return new IsSyncPossibleResult { State = StateOf(passed), NodeNames = nodes };
        }
    }
}

namespace EvveVex.SmartDeployment.Stubs.Estate
{
    using EvveVex.SmartDeployment.Actions.Validation;

    /// <summary>
    /// The reports of a server group that several checks give.
    /// </summary>
    internal static class ExecutiveReports
    {
        /// <summary>The group's id, alias and server host names. Call under the group's lock.</summary>
        public static ServerGroupData GroupData(EstateServerGroup group)
        {
            return new ServerGroupData
            {
                Id = group.Id,
                Alias = group.Alias,
                HostNames = group.Servers.Select(ExecutiveRules.HostName).ToArray()
            };
        }
    }
}
