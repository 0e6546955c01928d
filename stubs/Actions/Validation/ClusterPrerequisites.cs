// Stand-in: the actions library's checks of a failover cluster and what it holds, on the in-memory
// estate. Each says whether the matching install action can run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.Validation
{
    /// <summary>
    /// The cluster that the machine is a node of (empty names when none).
    /// </summary>
    public class ClusterResult : RemoteActionResult
    {
        /// <summary>The cluster's name; empty when the machine is in no cluster.</summary>
        public string ActualName { get; set; }

        public string Domain { get; set; }

        /// <summary>Host names of the nodes.</summary>
        public string[] Nodes { get; set; }
    }

    /// <summary>
    /// Reports the cluster of ComputerName, and whether a cluster <see cref="Name"/> of
    /// <see cref="NodeList"/> can be formed: every node is reachable, has Failover Clustering and is
    /// in no cluster or in a cluster of that name already; no static address (other than Any) is
    /// taken by a machine of the estate.
    /// </summary>
    public class ClusterPrerequisite : RemoteAction<ClusterResult>
    {
        public string Name { get; set; }

        public string[] NodeList { get; set; }

        public IPAddress[] AddressList { get; set; }

        /// <summary>Whether WMI traffic is encrypted; it does not change what is found.</summary>
        public bool UsePacketPrivacy { get; set; }

        public override ClusterResult Execute()
        {
            var machine = Connect();
            var cluster = machine.Cluster;
            var result = new ClusterResult { ActualName = string.Empty, Domain = string.Empty, Nodes = new string[0] };
            if (cluster != null)
            {
                lock (cluster.Sync)
                {
                    result.ActualName = cluster.Name;
                    result.Domain = cluster.Domain;
                    result.Nodes = cluster.Nodes.Select(n => n.Split('.')[0]).ToArray();
                }
            }
            result.State = StateOf(ClusterRules.CanForm(Name, NodeList ?? new string[0], AddressList, Credential));
            return result;
        }
    }

    /// <summary>
    /// Whether the machine <see cref="Name"/> can join the cluster of ComputerName: the cluster
    /// exists, and the machine is reachable, has Failover Clustering and is in no other cluster.
    /// </summary>
    public class ClusterNodePrerequisite : RemoteAction<RemoteActionResult>
    {
        public string Name { get; set; }

        /// <summary>Whether WMI traffic is encrypted; it does not change what is found.</summary>
        public bool UsePacketPrivacy { get; set; }

        public override RemoteActionResult Execute()
        {
            var cluster = Connect().Cluster;
            var node = Estate.Current.Find(Name);
            var passed = cluster != null && node != null && node.IsReachable
                && node.Features.Contains(ClusterRules.Feature)
                && (node.Cluster == null || node.Cluster == cluster);
            return new RemoteActionResult { State = StateOf(passed) };
        }
    }

    /// <summary>
    /// The outcome of a cluster validation run, as Test-Cluster sums it up.
    /// </summary>
    public enum AggregateResult
    {
        Succeeded,
        SucceededWithWarnings,
        Failed
    }

    /// <summary>
    /// A cluster validation run: its outcome and the report written.
    /// </summary>
    public class ClusterTestResult : RemoteActionResult
    {
        public AggregateResult AggregateResult { get; set; }

        /// <summary>Passed, Warning or Failed, as the report heads it.</summary>
        public string ValidationResult { get; set; }

        /// <summary>The number of failed tests.</summary>
        public int Result { get; set; }

        public string ResultDescription { get; set; }

        /// <summary>The validation report (an HTML file on this machine).</summary>
        public FileInfo ReportFile { get; set; }
    }

    /// <summary>
    /// Validates the nodes of <see cref="NodeList"/> for a cluster (Test-Cluster): each node must
    /// be reachable and have Failover Clustering (else Failed); nodes that share no network, or
    /// that run different Windows versions, give warnings. Writes the report to a local file.
    /// </summary>
    public class ClusterTestPrerequisite : RemoteAction<ClusterTestResult>
    {
        public string ClusterName { get; set; }

        public string[] NodeList { get; set; }

        public override ClusterTestResult Execute()
        {
            Connect();
            var failures = new List<string>();
            var warnings = new List<string>();
            var machines = new List<EstateMachine>();
            foreach (var node in NodeList ?? new string[0])
            {
                var machine = Estate.Current.Find(node);
                if (machine == null || !machine.IsReachable)
                    failures.Add($"The node {node} cannot be reached.");
                else if (!machine.Features.Contains(ClusterRules.Feature))
                    failures.Add($"The Failover Clustering feature is not installed on {node}.");
                else
                    machines.Add(machine);
            }
            if (machines.Select(m => m.OsVersion).Distinct().Count() > 1)
                warnings.Add("The nodes run different versions of Windows.");
            if (machines.Count > 1 && new ClusterNetworkProxy().GetNetwork(machines.Select(m => m.Name).ToArray()).Length == 0)
                warnings.Add("The nodes share no network.");

            var aggregate = failures.Count > 0 ? AggregateResult.Failed : warnings.Count > 0 ? AggregateResult.SucceededWithWarnings : AggregateResult.Succeeded;
            var report = new FileInfo(Path.Combine(Path.GetTempPath(), $"Validation Report {DateTime.Now:yyyy.MM.dd 'At' HH.mm.ss.fff}.htm"));
            var lines = failures.Select(f => "Failed: " + f).Concat(warnings.Select(w => "Warning: " + w)).ToList();
            File.WriteAllText(report.FullName, $"<html><body><h1>Failover Cluster Validation Report: {ClusterName}</h1><p>Nodes: {string.Join(", ", NodeList ?? new string[0])}</p><p>{aggregate}</p>"
                + string.Concat(lines.Select(l => $"<p>{WebUtility.HtmlEncode(l)}</p>")) + "</body></html>");
            return new ClusterTestResult
            {
                State = StateOf(aggregate != AggregateResult.Failed),
                AggregateResult = aggregate,
                ValidationResult = aggregate == AggregateResult.Failed ? "Failed" : aggregate == AggregateResult.SucceededWithWarnings ? "Warning" : "Passed",
                Result = failures.Count,
                ResultDescription = lines.Count == 0 ? "All tests passed." : string.Join(" ", lines),
                ReportFile = report
            };
        }
    }

    /// <summary>
    /// Whether shared volumes can be enabled: this machine is a node of a cluster.
    /// </summary>
    public class ClusterEnableSharedVolumesPrerequisite : RemoteAction<RemoteActionResult>
    {
        public override RemoteActionResult Execute()
        {
            return new RemoteActionResult { State = StateOf(Connect().Cluster != null) };
        }
    }

    /// <summary>
    /// Whether the cluster disk <see cref="ClusterDiskId"/> can become a shared volume: the
    /// cluster has shared volumes enabled and the disk is in Available Storage or already a
    /// shared volume.
    /// </summary>
    public class ClusterSharedVolumePrerequisite : RemoteAction<RemoteActionResult>
    {
        public string ClusterDiskId { get; set; }

        public override RemoteActionResult Execute()
        {
            var cluster = Connect().Cluster;
            var disk = cluster?.FindDisk(ClusterDiskId);
            var passed = disk != null && cluster.SharedVolumesEnabled
                && (disk.IsSharedVolume || disk.OwnerGroup == EstateClusterDisk.AvailableStorage);
            return new RemoteActionResult { State = StateOf(passed) };
        }
    }

    /// <summary>
    /// Whether the virtual machine <see cref="VirtualMachineId"/> of this machine can be made
    /// highly available: this machine is a cluster node and the machine exists.
    /// </summary>
    public class ClusterVirtualMachinePrerequisite : RemoteAction<RemoteActionResult>
    {
        public string VirtualMachineId { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            bool passed;
            lock (machine.Sync)
            {
                passed = machine.Cluster != null && machine.VirtualMachines.Any(v => v.Id.Equals(VirtualMachineId, StringComparison.OrdinalIgnoreCase));
            }
            return new RemoteActionResult { State = StateOf(passed) };
        }
    }

    /// <summary>
    /// Whether a virtual machine <see cref="Name"/> can be created under <see cref="DataRoot"/>, or
    /// is there: Hyper-V is installed, no machine has that name yet or the one of that name keeps
    /// its data there, and the data root is a folder of this machine or a share of its cluster.
    /// </summary>
    public class VirtualMachinePrerequisite : RemoteAction<RemoteActionResult>
    {
        public string Name { get; set; }

        public string DataRoot { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            bool passed;
            lock (machine.Sync)
            {
                passed = machine.Features.Contains("Hyper-V")
                    && !machine.VirtualMachines.Any(v => v.Name.Equals(Name, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(v.DataRoot, DataRoot, StringComparison.OrdinalIgnoreCase))
                    && ClusterRules.PathExists(machine, DataRoot);
            }
            return new RemoteActionResult { State = StateOf(passed) };
        }
    }
}
