using System;
using System.IO;
using System.Linq;
using System.Threading;
using EvveVex.SmartDeployment.Actions;
using EvveVex.SmartDeployment.Engine.Common.Helpers;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Model.Depot;
using EvveVex.SmartDeployment.Engine.Workflow;
using EvveVex.SmartDeployment.Engine.Workflow.Drivers;
using EvveVex.SmartDeployment.Engine.Workflow.States;
using EvveVex.SmartDeployment.Stubs.Estate;
using EvveVex.SmartDeployment.Tests.ServerTemplates;
using Xunit;

namespace EvveVex.SmartDeployment.Tests.ClusterStorage
{
    /// <summary>
    /// Drives a template of a depot through WinEngine, as the wizard does, on an estate of two
    /// EvveVex servers that form a failover cluster: this machine (under its own name) and a second
    /// one that is only an estate name.
    /// </summary>
    internal sealed class ClusterStorageRun : IDisposable
    {
        public const string Domain = "evvevex.test";
        public const string SecondNode = "node2";

        // The scale-out file server answers pings as a loopback address.
        public const string ScaleoutFileServer = "127.0.0.9";

        /// <summary>
        /// Fails, with the reason, when the scale-out file server's address answers no ping, so
        /// that a run which needs it does not pass without running.
        /// </summary>
        public static void AssertScaleoutFileServerAnswers() =>
            Assert.True(Machine.CanPing(ScaleoutFileServer), "The scale-out file server's address " + ScaleoutFileServer + " answers no ping here.");

        private sealed class RunEngine : WinEngine
        {
            public RunEngine(TemplateDepot depot, string filePath) : base(depot)
            {
                FilePath = filePath;
            }
        }

        private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + FileNameController.Extension);

        private ClusterStorageRun(TemplateDepot depot, Type templateType)
        {
            Depot = depot;
            var metadata = depot.Templates.Single(t => t.Type == templateType);
            Engine = new RunEngine(depot, _path);
            Engine.FromState(EngineState.GetNew(metadata));
            Engine.Mount();
        }

        public TemplateDepot Depot { get; }

        public EngineBase Engine { get; private set; }

        public TemplateBase Template => Engine.Template;

        /// <summary>
        /// The checks the run ignores when they fail, as the user may.
        /// </summary>
        public System.Collections.Generic.List<string> Ignorable { get; } = new System.Collections.Generic.List<string>();

        /// <summary>
        /// How many times this machine restarted during the run.
        /// </summary>
        public int Reboots { get; private set; }

        /// <summary>
        /// Empties the estate and fills it with the two servers, their server group with a pool on
        /// each, and the cluster of both; returns this machine.
        /// </summary>
        public static EstateMachine NewCluster(bool hyperv = false)
        {
            var estate = Estate.Reset();
            var local = estate.AddMachine(Environment.MachineName, null);
            var second = estate.AddMachine(SecondNode, null);
            EstateServerGroup group = null;
            foreach (var machine in new[] { local, second })
            {
                machine.Domain = Domain;
                machine.TrustsCurrentUser = true;
                machine.Features.Add("Failover-Clustering");
                if (hyperv)
                    machine.Features.Add("Hyper-V");
                var server = EstateServerGroup.Install(machine, new Version(15, 0, 800, 0), "Standard");
                server.Pools.Add(new EstatePool { Name = "Disk pool 1", Capacity = 1L << 40 });
                if (group == null)
                    group = server.Group;
                else
                {
                    server.Group.Servers.Remove(server);
                    server.Group = group;
                    group.Servers.Add(server);
                }
                var system = new EstateDisk { Number = 0, IsBoot = true, Size = 100L << 30, PartitionStyle = EstatePartitionStyle.Gpt, UniqueId = Guid.NewGuid().ToString("N") };
                system.Partitions.Add(new EstatePartition { Number = 1, DriveLetter = 'C', Size = 100L << 30, FreeSpace = 60L << 30, FileSystem = "NTFS" });
                machine.Disks.Add(system);
                machine.NetworkAdapters.Add(new EstateNetworkAdapter { Name = "Ethernet", DeviceId = "1" });
            }
            var cluster = estate.AddCluster("cluster1", Domain, local.Name, second.Name);
            cluster.Groups.Add(new EstateClusterGroup { Name = "Cluster Group", Type = ClusterGroupType.Cluster, OwnerNode = local.Name });
            cluster.Groups.Add(new EstateClusterGroup { Name = "Available Storage", Type = ClusterGroupType.AvailableStorage, OwnerNode = local.Name });
            return local;
        }

        /// <summary>
        /// Writes an EvveVex server installer (a Windows Installer package with just its Property
        /// table) of that version to a new temporary file and returns its path.
        /// </summary>
        public static string WriteServerInstaller(Version version)
        {
            return DepotRun.WriteMsiTo(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".msi"),
                ServerTemplateRunTests.Package("EvveVex Storage Server", version.ToString(), "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}"));
        }

        public static ClusterStorageRun Start(TemplateDepot depot, Type templateType) => new ClusterStorageRun(depot, templateType);

        /// <summary>
        /// Goes on from the selected step until the step of that key is selected: a step that
        /// triggers actions runs them (the block must succeed), another one is left with Next.
        /// </summary>
        public void RunTo(string stepKey)
        {
            for (var guard = 0; Engine.StepDriver.SelectedStep.NameKey != stepKey; guard++)
            {
                Assert.True(guard < 50, $"The run did not reach {stepKey}.");
                if (Engine.StepActionDriver.IsActionTime)
                {
                    var step = Engine.StepDriver.SelectedStep.NameKey;
                    var result = RunSelectedStep();
                    // The user goes on past the failed checks that may be ignored.
                    if (result != ActionBlockRunResult.Success && Ignorable.Count > 0)
                    {
                        foreach (var key in Ignorable)
                            if (Action(key).IsBad)
                                Assert.True(Engine.ActionDriver.IgnoreAction(Template.Actions[key]).Result);
                        result = RunSelectedStep();
                    }
                    Assert.True(result == ActionBlockRunResult.Success, $"The step {step} failed: {Failures()}");
                }
                else
                    Engine.StepDriver.Next();
            }
        }

        /// <summary>
        /// Runs the actions of the selected step and waits until its block has completed.
        /// </summary>
        public ActionBlockRunResult RunSelectedStep()
        {
            var result = ActionBlockRunResult.None;
            using (var done = new ManualResetEventSlim())
            {
                StepActionDriver.StepsBlockCompletedDelegate completed = (steps, r, e) => { result = r; done.Set(); };
                ActionDriver.ActionBlockCompletedDelegate rebooting = (r, e) => { if (r == ActionBlockRunResult.RebootRequested) { result = r; done.Set(); } };
                Engine.StepActionDriver.OnStepsBlockCompleted += completed;
                Engine.ActionDriver.OnActionBlockCompleted += rebooting;
                Assert.True(Engine.StepActionDriver.IsActionTime);
                Engine.StepActionDriver.RunActionsAsync();
                Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "The step did not end.");
                Engine.StepActionDriver.OnStepsBlockCompleted -= completed;
                Engine.ActionDriver.OnActionBlockCompleted -= rebooting;
            }
            if (result != ActionBlockRunResult.RebootRequested)
                return result;

            // This machine restarts: the engine stores its state, and the program started after
            // the restart loads it and runs the step again.
            Reboots++;
            foreach (var machine in Estate.Current.Machines.Where(m => Estate.IsLocalName(m.Name)))
                machine.Reboot();
            StoreAndLoad();
            return RunSelectedStep();
        }

        /// <summary>
        /// The mapped operations that have no method of the template bound to them.
        /// </summary>
        public string[] Unbound()
        {
            return Template.StepActionMap
                .Where(pair => pair.Item2.Data is OperationAction operation && operation.Method == null)
                .Select(pair => pair.Item2.NameKey)
                .ToArray();
        }

        /// <summary>
        /// The actions that failed, with their details.
        /// </summary>
        public string Failures()
        {
            return string.Join("; ", Template.Actions
                .Where(a => a.Data is OperationAction op && op.IsBad)
                .Select(a => $"{a.NameKey}: {((OperationAction)a.Data).Details}"));
        }

        /// <summary>
        /// The result of the action of that key.
        /// </summary>
        public OperationAction Action(string key) => (OperationAction)Template.Actions[key].Data;

        /// <summary>
        /// Stores the engine's state to its file and loads it again into a new engine.
        /// </summary>
        public void StoreAndLoad()
        {
            Engine.Store();
            Engine = new RunEngine(Depot, _path);
            Engine.LoadAfterRebootSuspended(_path);
        }

        public void Dispose()
        {
            Engine.Dispose();
            File.Delete(_path);
            // The share step makes its folder on the shared volume's path here for real; away from
            // Windows that is a folder of the working directory named after the path.
            if (!OperatingSystem.IsWindows())
                foreach (var folder in Directory.GetDirectories(Environment.CurrentDirectory, @"C:\*"))
                    Directory.Delete(folder, true);
        }
    }
}
