// Stand-in: what the Proxmox guest OS deployment shares: a node's status, the serial ids of the
// disks given to a guest, the queries of a cluster, its nodes and a node's settings, and custom
// scripts run on a node, on the Proxmox nodes of the in-memory estate.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using EvveVex.Integrations.Common.Proxmox;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.ProxmoxGuestOs_Common
{
    /// <summary>
    /// Whether a node of a cluster is up.
    /// </summary>
    public enum ProxmoxNodeStatus
    {
        Unknown,
        Online,
        Offline
    }

    /// <summary>
    /// The serial number a disk given to a guest is known by inside it.
    /// </summary>
    public static class ProxmoxScsiSerialId
    {
        private const string Characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        /// <summary>A new random serial of <paramref name="length"/> upper-case letters and digits.</summary>
        public static string GenerateRandomId(int length) => RandomNumberGenerator.GetString(Characters, length);
    }

    /// <summary>
    /// Logs in to the node ComputerName of a cluster with Credential; throws when it cannot.
    /// </summary>
    public class QueryProxmoxCluster : RemoteAction<RemoteActionResult>
    {
        public override RemoteActionResult Execute()
        {
            ProxmoxRules.Connect(ComputerName, Credential);
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// The nodes of the cluster of ComputerName (the node alone when it is in none).
    /// </summary>
    public class QueryProxmoxClusterNodesResult : RemoteActionResult
    {
        public ProxmoxNode[] Nodes { get; set; }
    }

    /// <summary>
    /// Reads the nodes of the cluster of ComputerName, each online when its machine answers.
    /// </summary>
    public class QueryProxmoxClusterNodes : RemoteAction<QueryProxmoxClusterNodesResult>
    {
        public override QueryProxmoxClusterNodesResult Execute()
        {
            var machine = ProxmoxRules.Connect(ComputerName, Credential);
            var members = ProxmoxRules.Members(machine, EstateProxmoxNode.Of(machine));
            return new QueryProxmoxClusterNodesResult
            {
                State = ResultState.Success,
                Nodes = members.Select(m => new ProxmoxNode { Name = m.Name, Status = m.IsReachable ? ProxmoxNodeStatus.Online : ProxmoxNodeStatus.Offline }).ToArray()
            };
        }
    }

    /// <summary>
    /// What a node has: its adapters (ports and bonds), bridges, storages of virtual machine disks
    /// and of ISO images, disks a guest can be given, and virtual machines.
    /// </summary>
    public class QueryProxmoxSettingsResult : RemoteActionResult
    {
        public ProxmoxNetworkInterface[] Adapters { get; set; }

        public ProxmoxNetworkInterface[] Bridges { get; set; }

        public ProxmoxStorageStatus[] VmDiskStorages { get; set; }

        public ProxmoxStorageStatus[] IsoDiskStorages { get; set; }

        public ProxmoxDisk[] AvailableDisks { get; set; }

        public ProxmoxVirtualMachine[] VirtualMachines { get; set; }
    }

    /// <summary>
    /// Reads the settings of the node ComputerName.
    /// </summary>
    public class QueryProxmoxSettings : RemoteAction<QueryProxmoxSettingsResult>
    {
        public override QueryProxmoxSettingsResult Execute()
        {
            var machine = ProxmoxRules.Connect(ComputerName, Credential);
            lock (machine.Sync)
            {
                var node = EstateProxmoxNode.Of(machine);
                var interfaces = node.Interfaces.Select(i => new
                {
                    i.Type,
                    Data = new ProxmoxNetworkInterface
                    {
                        Name = i.Name, Exists = i.Exists, Active = i.Active && i.Applied, VlanAware = i.VlanAware, BridgePorts = i.Ports,
                        Address = i.Address?.ToString(), Netmask = i.Address == null ? null : Mask(i.PrefixLength), Gateway = i.Gateway?.ToString()
                    }
                }).ToList();
                return new QueryProxmoxSettingsResult
                {
                    State = ResultState.Success,
                    Adapters = interfaces.Where(i => i.Type != "bridge").Select(i => i.Data).ToArray(),
                    Bridges = interfaces.Where(i => i.Type == "bridge").Select(i => i.Data).ToArray(),
                    VmDiskStorages = Storages(machine, node, "images"),
                    IsoDiskStorages = Storages(machine, node, "iso"),
                    AvailableDisks = ProxmoxRules.AvailableDisks(machine).Select(d => new ProxmoxDisk
                    {
                        DevPath = ProxmoxRules.DevicePath(d), GptPartitioned = d.PartitionStyle == EstatePartitionStyle.Gpt, Size = d.Size, Id_Link = ProxmoxRules.IdLink(d)
                    }).ToArray(),
                    VirtualMachines = machine.VirtualMachines.Where(v => node.VmConfigs.ContainsKey(v.Id))
                        .Select(v => new ProxmoxVirtualMachine { VmId = long.Parse(v.Id), Name = v.Name }).ToArray()
                };
            }
        }

        private static ProxmoxStorageStatus[] Storages(EstateMachine machine, EstateProxmoxNode node, string content)
        {
            return node.Storages.Where(s => s.Content.Contains(content)).Select(s => new ProxmoxStorageStatus
            {
                Name = s.Name, Active = s.Active, Enabled = s.Enabled, Total = s.Total,
                Used = ProxmoxRules.Used(machine, s), Available = ProxmoxRules.Available(machine, s)
            }).ToArray();
        }

        private static string Mask(int prefixLength)
        {
            var bits = prefixLength <= 0 ? 0u : uint.MaxValue << (32 - Math.Min(prefixLength, 32));
            return $"{bits >> 24}.{(bits >> 16) & 255}.{(bits >> 8) & 255}.{bits & 255}";
        }
    }

    /// <summary>
    /// What running a script on a node gave: its exit code.
    /// </summary>
    public class ProxmoxCustomScriptExecutionResult : RemoteActionResult
    {
        public int ReturnCode { get; set; }
    }

    /// <summary>
    /// Copies the script <see cref="ScriptFilePath"/> of this machine to the node ComputerName's
    /// /tmp and runs it there (the node records the run). A script that is not here ends with exit
    /// code 2 (file not found) and Failed.
    /// </summary>
    public class ProxmoxCustomScriptExecution : RemoteAction<ProxmoxCustomScriptExecutionResult>
    {
        public string ScriptFilePath { get; set; }

        public override ProxmoxCustomScriptExecutionResult Execute()
        {
            var machine = ProxmoxRules.Connect(ComputerName, Credential);
            if (!File.Exists(ScriptFilePath))
                return new ProxmoxCustomScriptExecutionResult { State = ResultState.Failed, ReturnCode = 2 };
            var target = "/tmp/" + Path.GetFileName(ScriptFilePath);
            lock (machine.Sync)
            {
                machine.WriteFile(target, File.ReadAllBytes(ScriptFilePath));
                machine.ScriptRuns.Add(target);
            }
            return new ProxmoxCustomScriptExecutionResult { State = ResultState.Success, ReturnCode = 0 };
        }
    }
}
