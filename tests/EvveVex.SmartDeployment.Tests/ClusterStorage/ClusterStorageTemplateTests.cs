/*
 * Runs the two-shares and VM cluster templates end to end against the stub estate. Each test
 * builds a cluster through ClusterStorageRun and starts a template from MainTemplateDepot. It then
 * fills in the template's configuration, drives the step driver to a named step and inspects what
 * the run left in the estate. The share test stores and reloads the template midway, so the steps
 * inserted for the chosen shares must survive and bind again. The validation tests check that a
 * disk name already in the server group stops the VirtualMachine step, and that one name given to
 * both disks is reported for each share.
 */
using System.Linq;
using EvveVex.SmartDeployment.Actions;
using EvveVex.SmartDeployment.Engine.Workflow.Drivers;
using EvveVex.SmartDeployment.Stubs.Estate;
using TwoSharesConfiguration = EvveVex.SmartDeployment.Templates.Cluster.TwoShares.Configuration;
using EvveVex.SmartDeployment.Templates.Cluster.TwoShares;
using VmConfiguration = EvveVex.SmartDeployment.Templates.Cluster.VM.Configuration;
using EvveVex.SmartDeployment.Templates.Cluster.VM;
using EvveVex.SmartDeployment.Templates.Depot;
using Xunit;

namespace EvveVex.SmartDeployment.Tests.ClusterStorage
{
    /// <summary>
    /// The templates that add shares and virtual machines to a cluster of two EvveVex servers, run
    /// from MainTemplateDepot on this machine as a node of that cluster.
    /// </summary>
    [Collection(EstateCollection.Name)]
    public class ClusterStorageTemplateTests
    {
        [Fact]
        public void TwoSharesMakesAnSmbAndAnNfsShareOnTheCluster()
        {
            // Fails before any estate is built if the scale-out file server name used by these
            // runs does not answer.
            ClusterStorageRun.AssertScaleoutFileServerAnswers();
            // This is the machine whose cluster, server group and shares are checked after the
            // run.
            var local = ClusterStorageRun.NewCluster();
            // The estate checks come after the using block, once the run has been disposed.
            using (var run = ClusterStorageRun.Start(new MainTemplateDepot(), typeof(TwoSharesTemplate)))
            {
                // Configuration is typed per template, so it is cast to the two-shares form to
                // reach both share sections.
                var configuration = (TwoSharesConfiguration)run.Template.Configuration;
                // With both shares selected, the template inserts steps for an SMB share on a
                // scale-out file server and an NFS share on a plain file server.
                configuration.ScaleoutShareSelected = true;
                configuration.ShareSelected = true;
                configuration.ScaleoutShareConfiguration.StorageDiskName = "SmbData";
                configuration.ScaleoutShareConfiguration.StorageDiskSize = "10";
                configuration.ScaleoutShareConfiguration.ScaleoutFileServerName = ClusterStorageRun.ScaleoutFileServer;
                configuration.ShareConfiguration.StorageDiskName = "NfsData";
                configuration.ShareConfiguration.StorageDiskSize = "20";
                configuration.ShareConfiguration.FileServerName = "nfs1";

                // Stops with FileServer as the selected step. By then both the scale-out share's
                // ping action and the file server's create action must exist, found by their
                // caret-joined name keys.
                run.RunTo("FileServer");
                Assert.NotNull(run.Template.Actions.TryFindByNameKey("ScaleoutShare^Share^Ping"));
                Assert.NotNull(run.Template.Actions.TryFindByNameKey("Share^FileServer^Create"));
                // The steps put in for the chosen shares are stored with the template and bound
                // again when it is loaded.
                run.StoreAndLoad();
                // After the reload the driver is back on the step it had reached, so the run
                // resumes from FileServer rather than from the start.
                Assert.Equal("FileServer", run.Engine.StepDriver.SelectedStep.NameKey);
                // Unbound is checked both after the reload and at the end, because the inserted
                // steps have to be bound again each time the template is loaded.
                Assert.Empty(run.Unbound());
                run.RunTo("Done");
                Assert.True(run.Engine.TemplateCompleted);
                Assert.Empty(run.Unbound());
            }

            var cluster = local.Cluster;
            // The SMB share needs a scale-out file server group, and the NFS share needs a plain
            // file server group named by FileServerName.
            Assert.Contains(cluster.Groups, g => g.Name == ClusterStorageRun.ScaleoutFileServer && g.Type == ClusterGroupType.ScaleOutFileServer);
            Assert.Contains(cluster.Groups, g => g.Name == "nfs1" && g.Type == ClusterGroupType.FileServer);
            var group = local.EvveVex.Server.Group;
            // Both virtual disks land in the one server group; ordering by name makes the
            // comparison independent of the order the steps created them in.
            Assert.Equal(new[] { "NfsData", "SmbData" }, group.VirtualDisks.Select(d => d.Name).OrderBy(n => n));
            Assert.Contains(cluster.Disks, d => d.IsSharedVolume);
            Assert.Contains(local.Shares, s => s.Name == "SmbData" && s.Kind == EstateShareKind.Smb);
            Assert.Contains(local.Shares, s => s.Name == "NfsData" && s.Kind == EstateShareKind.Nfs);
        }

        [Fact]
        public void VmMakesAHighlyAvailableVirtualMachineOnAScaleOutShare()
        {
            ClusterStorageRun.AssertScaleoutFileServerAnswers();
            // Built with hyperv set, as this template places a virtual machine on the cluster.
            var local = ClusterStorageRun.NewCluster(hyperv: true);
            using (var run = ClusterStorageRun.Start(new MainTemplateDepot(), typeof(VmTemplate)))
            {
                var configuration = (VmConfiguration)run.Template.Configuration;
                configuration.StorageDiskName = "vm1";
                configuration.StorageDiskSize = "40";
                configuration.ScaleoutFileServerName = ClusterStorageRun.ScaleoutFileServer;

                // Runs straight to Done with no store and reload, unlike the share test.
                run.RunTo("Done");
                Assert.True(run.Engine.TemplateCompleted);
                Assert.Empty(run.Unbound());
            }

            var cluster = local.Cluster;
            Assert.Contains(cluster.Groups, g => g.Name == ClusterStorageRun.ScaleoutFileServer && g.Type == ClusterGroupType.ScaleOutFileServer);
            // The one StorageDiskName, vm1, names the cluster group, the virtual machine, the SMB
            // share and the virtual disk.
            Assert.Contains(cluster.Groups, g => g.Name == "vm1" && g.Type == ClusterGroupType.VirtualMachine);
            Assert.Contains(cluster.Disks, d => d.IsSharedVolume && d.SharedVolumePath == @"C:\ClusterStorage\Volume1");
            Assert.Contains(local.VirtualMachines, m => m.Name == "vm1");
            Assert.Contains(local.Shares, s => s.Name == "vm1" && s.Kind == EstateShareKind.Smb);
            // Assert.Single also proves the template adds exactly one virtual disk to the group.
            Assert.Equal("vm1", Assert.Single(local.EvveVex.Server.Group.VirtualDisks).Name);
        }

        [Fact]
        public void VmValidationCatchesADiskNameThatIsTaken()
        {
            var local = ClusterStorageRun.NewCluster(hyperv: true);
            // Puts a disk named vm1 in the server group before the run, 40 << 30 bytes (40 GiB),
            // so the configured disk name clashes with it.
            local.EvveVex.Server.Group.VirtualDisks.Add(new EstateVirtualDisk { Name = "vm1", Size = 40L << 30 });
            using (var run = ClusterStorageRun.Start(new MainTemplateDepot(), typeof(VmTemplate)))
            {
                var configuration = (VmConfiguration)run.Template.Configuration;
                configuration.StorageDiskName = "vm1";
                configuration.StorageDiskSize = "40";
                configuration.ScaleoutFileServerName = ClusterStorageRun.ScaleoutFileServer;

                // Runs up to the VirtualMachine step, then runs that step alone so its result can
                // be read.
                run.RunTo("VirtualMachine");
                // The step fails and the driver stays on it. Validate is bad and names the taken
                // disk, while ValidateCluster succeeds, so the failure comes from the disk name
                // alone.
                Assert.Equal(ActionBlockRunResult.Failed, run.RunSelectedStep());
                Assert.Equal("VirtualMachine", run.Engine.StepDriver.SelectedStep.NameKey);
                Assert.True(run.Action("Validate").IsBad);
                Assert.Contains("vm1", run.Action("Validate").Details.Text);
                Assert.True(run.Action("ValidateCluster").IsSuccessful);
            }

            // A failed validation leaves the estate untouched: no virtual machine and no scale-out
            // file server group.
            Assert.Empty(local.VirtualMachines);
            Assert.DoesNotContain(local.Cluster.Groups, g => g.Type == ClusterGroupType.ScaleOutFileServer);
        }

        [Fact]
        public void TwoSharesValidationCatchesOneNameForBothDisks()
        {
            // No estate is built here: the name clash is found by Validate on the configuration,
            // without running any step.
            using (var run = ClusterStorageRun.Start(new MainTemplateDepot(), typeof(TwoSharesTemplate)))
            {
                var configuration = (TwoSharesConfiguration)run.Template.Configuration;
                configuration.ScaleoutShareSelected = true;
                configuration.ShareSelected = true;
                configuration.ScaleoutShareConfiguration.StorageDiskName = "Data";
                configuration.ScaleoutShareConfiguration.StorageDiskSize = "10";
                configuration.ScaleoutShareConfiguration.ScaleoutFileServerName = "sofs1";
                configuration.ShareConfiguration.StorageDiskName = "Data";
                configuration.ShareConfiguration.StorageDiskSize = "10";
                configuration.ShareConfiguration.FileServerName = "nfs1";
                configuration.ShareConfiguration.SharePath = "Data";

                // Validate reports results per field and share kind, so one name shared by both
                // disks shows up under both the SMB and the NFS key.
                var results = configuration.Validate().Select(r => r.Name).ToList();
                Assert.Contains("StorageDiskName_SMB", results);
                Assert.Contains("StorageDiskName_NFS", results);

                // Renaming one disk clears every StorageDiskName result, so the check compares the
                // two names with each other.
                configuration.ShareConfiguration.StorageDiskName = "NfsData";
                Assert.DoesNotContain(configuration.Validate(), r => r.Name.StartsWith("StorageDiskName"));
            }
        }
    }

    /// <summary>
    /// Test classes tagged with this collection run one at a time, as they all use the same stub
    /// estate.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class EstateCollection
    {
        public const string Name = "Estate";
    }
}
