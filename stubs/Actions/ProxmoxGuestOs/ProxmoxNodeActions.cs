// Stand-in: the Proxmox actions on a node of the in-memory estate beyond its virtual machines:
// network bridges and their reload, uploads into a storage or /tmp (the local file's bytes become
// the node's file), storage content and free space, the disks a guest can be given, packages, the
// EvveVex storage plug-in and its storage, and the preferred server of a node in the server group.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.ProxmoxGuestOs
{
    /// <summary>
    /// Adds to the node's network configuration the interface <see cref="Iface"/> of
    /// <see cref="Type"/> (bridge, bond) over <see cref="BridgePorts"/> (interfaces of the node,
    /// separated by spaces); it waits for a reload. Throws when the interface is there already or a
    /// port is not.
    /// </summary>
    public class CreateProxmoxNetwork : RemoteAction<RemoteActionResult>
    {
        public string Iface { get; set; }

        public string Type { get; set; }

        public bool AutoStart { get; set; }

        public string BridgePorts { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = ProxmoxRules.Connect(ComputerName, Credential);
            lock (machine.Sync)
            {
                if (string.IsNullOrWhiteSpace(Iface) || ProxmoxRules.Interface(machine, Iface) != null)
                    throw new InvalidOperationException($"interface '{Iface}' already exists");
                var ports = (BridgePorts ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var missing = ports.FirstOrDefault(p => ProxmoxRules.Interface(machine, p) == null);
                if (missing != null)
                    throw new InvalidOperationException($"interface '{missing}' does not exist");
                EstateProxmoxNode.Of(machine).Interfaces.Add(new EstateProxmoxInterface
                {
                    Name = Iface, Type = Type, AutoStart = AutoStart, Ports = string.Join(" ", ports), Applied = false
                });
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Gives the bridge <see cref="NetworkBridge"/> of the node the address
    /// <see cref="IpAddress"/>/<see cref="Cidr"/> and <see cref="Comments"/>; it waits for a
    /// reload. Throws when the node has no such bridge.
    /// </summary>
    public class ProxmoxConfigureHostNetworkBridge : RemoteAction<RemoteActionResult>
    {
        public string NetworkBridge { get; set; }

        public IPAddress IpAddress { get; set; }

        public byte Cidr { get; set; }

        public string Comments { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = ProxmoxRules.Connect(ComputerName, Credential);
            lock (machine.Sync)
            {
                var bridge = ProxmoxRules.Interface(machine, NetworkBridge);
                if (bridge?.Type != "bridge")
                    throw new InvalidOperationException($"bridge '{NetworkBridge}' does not exist");
                bridge.Address = IpAddress;
                bridge.PrefixLength = Cidr;
                bridge.Comments = Comments;
                bridge.Applied = false;
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Applies the node's pending network changes by a task: each interface changed comes up when
    /// it starts with the node and its ports are up (a bridge or bond) or there (a port).
    /// </summary>
    public class ProxmoxReloadNetworkConfiguration : RemoteAction<ProxmoxTaskResult>
    {
        public override ProxmoxTaskResult Execute()
        {
            var machine = ProxmoxRules.Connect(ComputerName, Credential);
            var upid = ProxmoxRules.RunTask(machine, "srvreload", "networking", () =>
            {
                lock (machine.Sync)
                {
                    var interfaces = EstateProxmoxNode.Of(machine).Interfaces;
                    // Ports before bonds before bridges, so each finds its ports up.
                    foreach (var item in interfaces.Where(i => !i.Applied).OrderBy(i => i.Type == "bridge" ? 2 : i.Type == "bond" ? 1 : 0))
                    {
                        var ports = (item.Ports ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => ProxmoxRules.Interface(machine, p)).ToList();
                        item.Active = item.AutoStart && (item.Type == "eth" ? item.Exists : ports.All(p => p != null && p.Active));
                        item.Applied = true;
                    }
                }
            });
            return new ProxmoxTaskResult { State = ResultState.Success, UPId = upid };
        }
    }

    /// <summary>
    /// What an upload gave: the task that copied the file, or none when it was skipped.
    /// </summary>
    public class ProxmoxUploadFileResult : ProxmoxTaskResult
    {
        public bool IsSkipped { get; set; }
    }

    /// <summary>
    /// Uploads the file <see cref="SourcePath"/> of this machine as <see cref="Content"/> (iso...)
    /// of the storage <see cref="DestinationStorage"/> of the node: a task copies its bytes, and
    /// fails when the storage has not the room. With <see cref="SkipIfExists"/>, a file of that
    /// name there already is kept and the upload skipped.
    /// </summary>
    public class ProxmoxUploadFileAction : RemoteAction<ProxmoxUploadFileResult>
    {
        public string SourcePath { get; set; }

        public string DestinationStorage { get; set; }

        public string Content { get; set; }

        public bool SkipIfExists { get; set; }

        public override ProxmoxUploadFileResult Execute()
        {
            var machine = ProxmoxRules.Connect(ComputerName, Credential);
            var bytes = File.ReadAllBytes(SourcePath);
            EstateProxmoxStorage storage;
            string target;
            lock (machine.Sync)
            {
                storage = ProxmoxRules.Storage(machine, DestinationStorage, Content);
                target = ProxmoxRules.ContentPath(storage, Content, Path.GetFileName(SourcePath));
                if (SkipIfExists && machine.FileExists(target))
                    return new ProxmoxUploadFileResult { State = ResultState.Success, IsSkipped = true };
            }
            var upid = ProxmoxRules.RunTask(machine, "imgcopy", string.Empty, () =>
            {
                lock (machine.Sync)
                {
                    var replaced = machine.FileExists(target) ? machine.ReadFile(target).LongLength : 0;
                    if (bytes.LongLength - replaced > ProxmoxRules.Available(machine, storage))
                        throw new IOException($"error writing '{target}': No space left on device");
                    machine.WriteFile(target, bytes);
                }
            });
            return new ProxmoxUploadFileResult { State = ResultState.Success, UPId = upid };
        }
    }

    /// <summary>
    /// Copies the file <see cref="SourcePath"/> of this machine into the node's /tmp over SSH, as
    /// <see cref="SshUser"/> with <see cref="SshPassword"/>.
    /// </summary>
    public class ProxmoxUploadToTmpAction : RemoteAction<RemoteActionResult>
    {
        public string SourcePath { get; set; }

        public string SshUser { get; set; }

        public string SshPassword { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Estate.Current.Connect(ComputerName, new NetworkCredential(SshUser, SshPassword));
            var bytes = File.ReadAllBytes(SourcePath);
            lock (machine.Sync)
            {
                machine.WriteFile("/tmp/" + Path.GetFileName(SourcePath), bytes);
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Deletes the file <see cref="FileName"/> of <see cref="Content"/> (iso...) from the storage
    /// <see cref="DestinationStorage"/> of the node; throws when it is not there.
    /// </summary>
    public class ProxmoxDeleteStorageContentAction : RemoteAction<RemoteActionResult>
    {
        public string FileName { get; set; }

        public string DestinationStorage { get; set; }

        public string Content { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = ProxmoxRules.Connect(ComputerName, Credential);
            lock (machine.Sync)
            {
                var storage = ProxmoxRules.Storage(machine, DestinationStorage, Content);
                if (!machine.DeleteFile(ProxmoxRules.ContentPath(storage, Content, FileName)))
                    throw new FileNotFoundException($"volume '{DestinationStorage}:{Content}/{FileName}' does not exist", FileName);
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// The bytes free in the storage checked.
    /// </summary>
    public class ProxmoxStoragesPrerequisiteResult : RemoteActionResult
    {
        public long ActualFreeSpace { get; set; }
    }

    /// <summary>
    /// Reads the free space of the storage <see cref="Disk"/> of the node for
    /// <see cref="StorageType"/> content (iso, images); Failed with none free when the node has no
    /// such storage up that takes it.
    /// </summary>
    public class ProxmoxStoragesPrerequisite : RemoteAction<ProxmoxStoragesPrerequisiteResult>
    {
        public string Disk { get; set; }

        public string StorageType { get; set; }

        public override ProxmoxStoragesPrerequisiteResult Execute()
        {
            var machine = ProxmoxRules.Connect(ComputerName, Credential);
            lock (machine.Sync)
            {
                var storage = EstateProxmoxNode.Of(machine).Storages.FirstOrDefault(s => s.Name.Equals(Disk ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                    && s.Enabled && s.Active && s.Content.Contains(StorageType ?? string.Empty));
                return storage == null
                    ? new ProxmoxStoragesPrerequisiteResult { State = ResultState.Failed }
                    : new ProxmoxStoragesPrerequisiteResult { State = ResultState.Success, ActualFreeSpace = ProxmoxRules.Available(machine, storage) };
            }
        }
    }

    /// <summary>
    /// The disks asked for that a guest can be given.
    /// </summary>
    public class ProxmoxQueryValidAvailableStorageResult : RemoteActionResult
    {
        public string[] ValidStorageDeviceNames { get; set; }
    }

    /// <summary>
    /// Checks the disks <see cref="StorageDeviceNames"/> (device paths such as /dev/sdb) of the
    /// node: the valid ones are free to give a guest.
    /// </summary>
    public class ProxmoxQueryValidAvailableStorage : RemoteAction<ProxmoxQueryValidAvailableStorageResult>
    {
        public string[] StorageDeviceNames { get; set; }

        public override ProxmoxQueryValidAvailableStorageResult Execute()
        {
            var machine = ProxmoxRules.Connect(ComputerName, Credential);
            lock (machine.Sync)
            {
                var free = ProxmoxRules.AvailableDisks(machine).Select(ProxmoxRules.DevicePath).ToList();
                return new ProxmoxQueryValidAvailableStorageResult
                {
                    State = ResultState.Success,
                    ValidStorageDeviceNames = (StorageDeviceNames ?? new string[0]).Where(free.Contains).ToArray()
                };
            }
        }
    }

    /// <summary>
    /// Checks that the node has the packages the EvveVex storage plug-in needs, logging in as
    /// <see cref="UserName"/> with <see cref="Password"/>; Failed when one is missing.
    /// </summary>
    public class ValidateDependentPackages : RemoteAction<RemoteActionResult>
    {
        public string UserName { get; set; }

        public string Password { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = ProxmoxRules.Connect(ComputerName, new NetworkCredential(UserName, Password));
            lock (machine.Sync)
            {
                var packages = EstateProxmoxNode.Of(machine).Packages;
                return new RemoteActionResult { State = StateOf(ProxmoxRules.DependentPackages.All(packages.ContainsKey)) };
            }
        }
    }

    /// <summary>
    /// Installs on the node the EvveVex storage plug-in from the package last uploaded to its /tmp
    /// (name_version_arch.deb): the package and the plug-in are installed. Failed when no package is
    /// there or one the plug-in needs is missing.
    /// </summary>
    public class InstallProxmoxPlugin : RemoteAction<RemoteActionResult>
    {
        public override RemoteActionResult Execute()
        {
            var machine = ProxmoxRules.Connect(ComputerName, Credential);
            lock (machine.Sync)
            {
                var node = EstateProxmoxNode.Of(machine);
                var package = machine.ListFiles("/tmp").LastOrDefault(f => f.EndsWith(".deb", StringComparison.OrdinalIgnoreCase));
                if (package == null || !ProxmoxRules.DependentPackages.All(node.Packages.ContainsKey))
                    return new RemoteActionResult { State = ResultState.Failed };
                var parts = Path.GetFileNameWithoutExtension(package.Replace('\\', '/')).Split('_');
                var version = parts.Length > 1 ? parts[1] : string.Empty;
                node.Packages[parts[0]] = version;
                node.Plugins[parts[0]] = version;
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Adds the EvveVex storage (the plug-in's type) to the nodes <see cref="Nodes"/> (names
    /// separated by commas) of the cluster of ComputerName, logging in as
    /// <see cref="NodeUsername"/>: its target portals (<see cref="TargetPorts"/>, each with Name
    /// and IpAddress), the EvveVex servers <see cref="VMips"/> reached as
    /// <see cref="VMUserName"/>, and whether pools are made for it; the nodes become hosts of the
    /// servers' group. Failed when a node is not in the cluster or lacks the plug-in, or a server
    /// does not let the account in.
    /// </summary>
    public class AddSSYStorageClass : RemoteAction<RemoteActionResult>
    {
        public string NodeUsername { get; set; }

        public string NodePassword { get; set; }

        public List<Dictionary<string, string>> TargetPorts { get; set; }

        public string Nodes { get; set; }

        public string VMips { get; set; }

        public string VMUserName { get; set; }

        public string VMPassword { get; set; }

        public bool isAutoCreatePool { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = ProxmoxRules.Connect(ComputerName, new NetworkCredential(NodeUsername, NodePassword));
            var members = ProxmoxRules.Members(machine, EstateProxmoxNode.Of(machine));
            var names = (Nodes ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var nodes = names.Select(n => members.FirstOrDefault(m => m.Name.Equals(n, StringComparison.OrdinalIgnoreCase))).ToList();
            var servers = (VMips ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var account = new NetworkCredential(VMUserName, VMPassword);
            if (nodes.Count == 0 || nodes.Any(n => n == null || EstateProxmoxNode.Of(n).Plugins.Count == 0)
                || servers.Any(s => Estate.Current.Find(s)?.Accepts(account, false) != true))
                return new RemoteActionResult { State = ResultState.Failed };
            foreach (var node in nodes)
            {
                lock (node.Sync)
                {
                    var storages = EstateProxmoxNode.Of(node).Storages;
                    storages.RemoveAll(s => s.Name == ProxmoxRules.PluginStorageType);
                    var storage = new EstateProxmoxStorage { Name = ProxmoxRules.PluginStorageType, Type = ProxmoxRules.PluginStorageType };
                    storage.Content.Add("images");
                    storage.Settings["portals"] = string.Join(",", (TargetPorts ?? new List<Dictionary<string, string>>()).Select(p => p["IpAddress"]));
                    storage.Settings["servers"] = string.Join(",", servers);
                    storage.Settings["username"] = VMUserName;
                    storage.Settings["autocreatepool"] = isAutoCreatePool ? "1" : "0";
                    storages.Add(storage);
                }
            }
            // The plug-in logs in to the servers and registers each node as a host of their
            // server group, with the node's iSCSI name.
            if (servers.Length > 0)
            {
                var session = ExecutiveRules.Connect(servers[0], account);
                lock (session.Group.Sync)
                {
                    foreach (var node in nodes.Where(n => !session.Group.Clients.Any(c => ExecutiveRules.SameHost(c.Name, n.Name))))
                        session.Group.Clients.Add(new EstateClient { Name = node.Name, Ports = { node.GetIscsiInitiatorName() } });
                }
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Makes the server <see cref="ServerId"/> a preferred server of the host named
    /// <see cref="ClientName"/> (a node) in the server group of ComputerName; Failed when the group
    /// has not both.
    /// </summary>
    public class ProxmoxPreferredServer : RemoteAction<RemoteActionResult>
    {
        public string ServerId { get; set; }

        public string ClientName { get; set; }

        public override RemoteActionResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            lock (session.Group.Sync)
            {
                var server = ExecutiveRules.FindServer(session.Group, ServerId);
                var client = session.Group.Clients.FirstOrDefault(c => ExecutiveRules.SameHost(c.Name, ClientName));
                if (server == null || client == null)
                    return new RemoteActionResult { State = ResultState.Failed };
                client.PreferredServerIds.Add(server.Id);
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }
}
