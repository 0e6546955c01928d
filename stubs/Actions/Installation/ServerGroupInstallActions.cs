// Stand-in: the actions library's changes to EvveVex servers and their server group (pairing,
// starting and stopping virtualization, cache, recovery speed, DcsAdmin password, rank, dirty
// shutdown, users, certificate, configuration backup, support bundle, VASA storage arrays), made
// on the in-memory estate.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.Installation
{
    /// <summary>
    /// Whether the servers were paired.
    /// </summary>
    public class PairInstallResult : RemoteActionResult
    {
    }

    /// <summary>
    /// Puts the EvveVex server of ComputerName and that of <see cref="Partner"/> in one server
    /// group: a server alone in its group joins the other's, the partner when both are alone.
    /// The partner is logged in to with the same Credential unless <see cref="DisableLogin"/>.
    /// Failed when the partner runs no EvveVex server, the two run different builds or both
    /// already are in groups of several servers; servers in one group already are left.
    /// </summary>
    public class PairInstallAction : RemoteAction<PairInstallResult>
    {
        public string Partner { get; set; }

        public bool DisableLogin { get; set; }

        public override PairInstallResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            var partner = DisableLogin ? ExecutiveRules.RunningServer(Partner) : ExecutiveRules.Connect(Partner, Credential).Server;
            return new PairInstallResult { State = StateOf(partner != null && ExecutiveRules.Pair(session.Server, partner)) };
        }
    }

    /// <summary>
    /// Whether virtualization was started.
    /// </summary>
    public class ServerStartInstallResult : RemoteActionResult
    {
    }

    /// <summary>
    /// Starts virtualization on the server <see cref="ServerName"/> (every server when empty) of
    /// the group of ComputerName; Failed when no server has the name or one cannot be reached.
    /// </summary>
    public class ServerStartInstallAction : RemoteAction<ServerStartInstallResult>
    {
        public string ServerName { get; set; }

        public override ServerStartInstallResult Execute()
        {
            return new ServerStartInstallResult { State = StateOf(ServerStates.Set(ComputerName, Credential, ServerName, true)) };
        }
    }

    /// <summary>
    /// Stops virtualization on the server <see cref="ServerName"/> (every server when empty) of
    /// the group of ComputerName: it no longer serves or mirrors; Failed as ServerStartInstallAction.
    /// </summary>
    public class ServerStopInstallAction : RemoteAction<RemoteActionResult>
    {
        public string ServerName { get; set; }

        public override RemoteActionResult Execute()
        {
            return new RemoteActionResult { State = StateOf(ServerStates.Set(ComputerName, Credential, ServerName, false)) };
        }
    }

    /// <summary>
    /// Whether the cache size was set.
    /// </summary>
    public class ServerCacheInstallResult : RemoteActionResult
    {
    }

    /// <summary>
    /// Sets the cache of the server <see cref="ServerName"/> (every server when empty) of the group
    /// of ComputerName to <see cref="CacheSize"/>; Failed when no server has the name or the size
    /// is not more than nothing and less than the memory of a server's machine.
    /// </summary>
    public class ServerCacheInstallAction : RemoteAction<ServerCacheInstallResult>
    {
        public string ServerName { get; set; }

        public DataSize CacheSize { get; set; }

        public override ServerCacheInstallResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            lock (session.Group.Sync)
            {
                var servers = ExecutiveRules.Match(session.Group, ServerName);
                var size = CacheSize?.Bytes ?? 0;
                if (servers.Count == 0 || size <= 0 || servers.Any(s => s.Machine == null || size >= s.Machine.MemoryBytes))
                    return new ServerCacheInstallResult { State = ResultState.Failed };
                foreach (var server in servers)
                    server.CacheSize = size;
            }
            return new ServerCacheInstallResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Sets the speed mirrors of the group of ComputerName recover at (<see cref="Speed"/> MB/s);
    /// Failed for a speed not above zero.
    /// </summary>
    public class RecoverySpeedInstallAction : RemoteAction<RemoteActionResult>
    {
        public int Speed { get; set; }

        public override RemoteActionResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            if (Speed <= 0)
                return new RemoteActionResult { State = ResultState.Failed };
            lock (session.Group.Sync)
            {
                session.Group.RecoverySpeed = Speed;
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Sets the password of the DcsAdmin account of the EvveVex server of ComputerName (making
    /// it a local administrator when it is not there); Failed when no EvveVex server is installed
    /// or the password is empty.
    /// </summary>
    public class ExecutivePasswordInstallAction : RemoteAction<RemoteActionResult>
    {
        public string Password { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                if (machine.EvveVex.Server == null || string.IsNullOrEmpty(Password))
                    return new RemoteActionResult { State = ResultState.Failed };
                if (!machine.LocalUsers.TryGetValue(ExecutiveRules.DcsAdmin, out var user))
                    machine.LocalUsers.Add(ExecutiveRules.DcsAdmin, user = new EstateUser(ExecutiveRules.DcsAdmin, Password));
                user.Password = Password;
                user.Groups.Add("Administrators");
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Sets the rank of the EvveVex server of ComputerName; Failed when none is installed or the
    /// rank is below zero.
    /// </summary>
    public class ExecutiveRankInstallAction : RemoteAction<RemoteActionResult>
    {
        public int Rank { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                var server = machine.EvveVex.Server;
                if (server == null || Rank < 0)
                    return new RemoteActionResult { State = ResultState.Failed };
                server.Rank = Rank;
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Whether the server may now shut down dirty.
    /// </summary>
    public class ExecutiveShutdownDirtyInstallResult : RemoteActionResult
    {
    }

    /// <summary>
    /// Lets the EvveVex server of ComputerName shut down with its machine without stopping
    /// virtualization first (before a reboot); Failed when none is installed.
    /// </summary>
    public class ExecutiveShutdownDirtyInstallAction : RemoteAction<ExecutiveShutdownDirtyInstallResult>
    {
        public override ExecutiveShutdownDirtyInstallResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                var server = machine.EvveVex.Server;
                if (server == null)
                    return new ExecutiveShutdownDirtyInstallResult { State = ResultState.Failed };
                server.DirtyShutdownAllowed = true;
            }
            return new ExecutiveShutdownDirtyInstallResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Whether the caller's account was added.
    /// </summary>
    public class CurrentUserInstallResult : RemoteActionResult
    {
    }

    /// <summary>
    /// Adds the account the caller runs as to the server group of ComputerName with the Owners
    /// role, logged in with the Credential (DcsAdmin); Failed when that account may not (it lacks
    /// the Owners role). An account there already gets the role.
    /// </summary>
    public class CurrentUserInstallAction : RemoteAction<CurrentUserInstallResult>
    {
        public override CurrentUserInstallResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            if (!session.HasRole(ExecutiveRules.OwnersRole))
                return new CurrentUserInstallResult { State = ResultState.Failed };
            lock (session.Group.Sync)
            {
                var user = session.Group.Users.FirstOrDefault(u => ExecutiveRules.SameAccount(u.Name, ExecutiveRules.CurrentUser));
                if (user == null)
                    session.Group.Users.Add(user = new EstateServerUser(ExecutiveRules.CurrentUser, null));
                user.Roles.Add(ExecutiveRules.OwnersRole);
            }
            return new CurrentUserInstallResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Adds the account of <see cref="NewUserCredential"/> to the server group of ComputerName (or
    /// updates it) with its password and the roles chosen (Owners, Readers, VVolManagers); Failed
    /// when the Credential lacks the Owners role or the new account has no name.
    /// </summary>
    public class UserInstallAction : RemoteAction<RemoteActionResult>
    {
        public NetworkCredential NewUserCredential { get; set; }

        public bool IsOnwerRole { get; set; }

        public bool IsReaderRole { get; set; }

        public bool IsVVolManagersRole { get; set; }

        public override RemoteActionResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            if (!session.HasRole(ExecutiveRules.OwnersRole) || string.IsNullOrWhiteSpace(NewUserCredential?.UserName))
                return new RemoteActionResult { State = ResultState.Failed };
            var name = string.IsNullOrEmpty(NewUserCredential.Domain) ? NewUserCredential.UserName : NewUserCredential.Domain + "\\" + NewUserCredential.UserName;
            lock (session.Group.Sync)
            {
                var user = session.Group.Users.FirstOrDefault(u => ExecutiveRules.SameAccount(u.Name, name));
                if (user == null)
                    session.Group.Users.Add(user = new EstateServerUser(name, NewUserCredential.Password));
                user.Password = NewUserCredential.Password;
                user.Roles.Clear();
                if (IsOnwerRole)
                    user.Roles.Add(ExecutiveRules.OwnersRole);
                if (IsReaderRole)
                    user.Roles.Add(ExecutiveRules.ReadersRole);
                if (IsVVolManagersRole)
                    user.Roles.Add(ExecutiveRules.VVolManagersRole);
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Whether the certificate was added.
    /// </summary>
    public class CertificateInstallResult : RemoteActionResult
    {
    }

    /// <summary>
    /// Adds the EvveVex publisher certificate to the trusted publishers of ComputerName (once).
    /// </summary>
    public class CertificateInstallAction : RemoteAction<CertificateInstallResult>
    {
        public override CertificateInstallResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                if (!machine.EvveVex.Certificates.Any(c => c.Store == "TrustedPublisher" && c.Thumbprint == ExecutiveRules.PublisherThumbprint))
                    machine.EvveVex.Certificates.Add(new EstateCertificate { Store = "TrustedPublisher", Subject = ExecutiveRules.PublisherSubject, Thumbprint = ExecutiveRules.PublisherThumbprint });
            }
            return new CertificateInstallResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Backs the configuration of the server group of ComputerName up on every server: a file
    /// describing the group in the server's backup folder. Failed when a server cannot be reached
    /// or its folder is on no drive of it (the others are backed up).
    /// </summary>
    public class BackupInstallAction : RemoteAction<RemoteActionResult>
    {
        public override RemoteActionResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            var passed = true;
            lock (session.Group.Sync)
            {
                var content = Encoding.UTF8.GetBytes(ServerStates.Describe(session.Group));
                var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
                foreach (var server in session.Group.Servers)
                {
                    var machine = server.Machine;
                    var folder = ExecutiveRules.BackupFolderOf(server);
                    if (machine == null || !machine.IsReachable || !ExecutiveRules.FolderUsable(machine, folder))
                    {
                        passed = false;
                        continue;
                    }
                    machine.WriteFile(Path.Combine(folder, $"{session.Group.Alias}-{stamp}.xml"), content);
                }
            }
            return new RemoteActionResult { State = StateOf(passed) };
        }
    }

    /// <summary>
    /// Collects a support bundle of the server group of ComputerName: a zip file, in the
    /// SupportBundle folder of the install folder of its EvveVex server, holding a description of
    /// the group and of each server. Failed when a server cannot be reached (it is described as such).
    /// </summary>
    public class CollectSupportBundleInstallAction : RemoteAction<RemoteActionResult>
    {
        public override RemoteActionResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            var passed = true;
            using (var bundle = new MemoryStream())
            {
                string name;
                lock (session.Group.Sync)
                {
                    using (var zip = new ZipArchive(bundle, ZipArchiveMode.Create, true))
                    {
                        Add(zip, "ServerGroup.txt", ServerStates.Describe(session.Group));
                        foreach (var server in session.Group.Servers)
                        {
                            var reachable = server.Machine?.IsReachable == true;
                            passed &= reachable;
                            Add(zip, ExecutiveRules.HostName(server) + ".txt", reachable
                                ? ServerStates.Describe(server)
                                : "The server could not be reached.");
                        }
                    }
                    name = Path.Combine(session.Server.InstallPath, "SupportBundle", $"{session.Group.Alias}-{DateTime.UtcNow:yyyyMMdd-HHmmss}.zip");
                }
                session.Machine.WriteFile(name, bundle.ToArray());
            }
            return new RemoteActionResult { State = StateOf(passed) };
        }

        private static void Add(ZipArchive zip, string name, string text)
        {
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open(), Encoding.UTF8))
            {
                writer.Write(text);
            }
        }
    }

    /// <summary>
    /// Registers the server group of the EvveVex server <see cref="StorageArrayHost"/> as a storage
    /// array with the VASA provider of <see cref="VasaProviderHost"/> listening on
    /// <see cref="Port"/> (once); Failed when that provider does not run there or the host runs no
    /// EvveVex server.
    /// </summary>
    public class RegisterStorageArrayInstallAction : RemoteAction<RemoteActionResult>
    {
        public string StorageArrayHost { get; set; }

        public string VasaProviderHost { get; set; }

        public ushort Port { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Estate.Current.Connect(VasaProviderHost, Credential);
            var server = ExecutiveRules.RunningServer(StorageArrayHost);
            lock (machine.Sync)
            {
                var provider = machine.EvveVex.VasaProvider;
                if (provider == null || !provider.IsRunning || provider.Port != Port || server == null)
                    return new RemoteActionResult { State = ResultState.Failed };
                if (!provider.StorageArrays.Any(a => ExecutiveRules.SameHost(a, StorageArrayHost)))
                    provider.StorageArrays.Add(StorageArrayHost);
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }
}

namespace EvveVex.SmartDeployment.Stubs.Estate
{
    using System.Collections.Generic;
    using System.Net;

    /// <summary>
    /// Starts and stops servers, and describes a group and its servers for backups and bundles.
    /// </summary>
    internal static class ServerStates
    {
        /// <summary>
        /// Starts or stops virtualization on the servers named (all when empty); false when none
        /// has the name or one cannot be reached.
        /// </summary>
        public static bool Set(string computerName, NetworkCredential credential, string serverName, bool running)
        {
            var session = ExecutiveRules.Connect(computerName, credential);
            lock (session.Group.Sync)
            {
                var servers = ExecutiveRules.Match(session.Group, serverName);
                if (servers.Count == 0 || servers.Any(s => s.Machine?.IsReachable != true))
                    return false;
                foreach (var server in servers)
                    server.IsRunning = running;
            }
            return true;
        }

        /// <summary>The group's alias, id, servers, hosts and virtual disks, one a line. Call under the group's lock.</summary>
        public static string Describe(EstateServerGroup group)
        {
            var lines = new List<string> { $"Server group {group.Alias} ({group.Id})" };
            lines.AddRange(group.Servers.Select(s => $"Server {ExecutiveRules.HostName(s)} ({s.Id}) build {s.ProductBuild} {s.ProductType}"));
            lines.AddRange(group.Clients.Select(c => $"Host {c.Name} ({c.Id}) ports {string.Join(", ", c.Ports)}"));
            lines.AddRange(group.VirtualDisks.Select(d => $"Virtual disk {d.Name} ({d.Id}) {d.Size} bytes on {string.Join(", ", d.ServerIds)}"));
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>The server's state, settings, pools and ports, one a line. Call under the group's lock.</summary>
        public static string Describe(EstateServer server)
        {
            var lines = new List<string>
            {
                $"Server {ExecutiveRules.HostName(server)} ({server.Id})",
                $"Virtualization {(server.IsRunning ? "running" : "stopped")}, cache {server.CacheSize} bytes, rank {server.Rank}"
            };
            lines.AddRange(server.Pools.Select(p => $"Pool {p.Name}: {p.Disks.Count} disks, {p.Allocated} of {p.Capacity} bytes allocated"));
            lines.AddRange(ExecutiveRules.ReadPorts(server).Select(p => $"Port {p.Alias} {p.PhysicalName} {p.Type} {p.Role} {p.PortName}"));
            return string.Join(Environment.NewLine, lines);
        }
    }
}
