/*
 * Drives the TIN deployment test templates end to end through TemplateRun against the stubbed
 * estate, then checks the virtual machines, disks and scripts the estate recorded. The constructor
 * resets the estate and writes a small system.vhdx into each images folder beside the templates
 * assembly; Dispose deletes those folders and resets the estate again, so each test starts from an
 * empty estate. A test adds its hosts first, opens a TemplateRun, completes "Host", picks an
 * inventory item from the configuration, then completes "Deployment". Because the estate is
 * shared, the class sits in TemplateRun's collection and its tests run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using EvveVex.SmartDeployment.Engine.Workflow.Drivers;
using EvveVex.SmartDeployment.Stubs.Estate;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.Test;
using EvveVex.SmartDeployment.Templates.Tin;
using Xunit;

namespace EvveVex.SmartDeployment.Tests.Templates
{
    /// <summary>
    /// The trial appliance (TIN) on this machine as a Hyper-V host and on an ESX host of the estate,
    /// through the test templates (which take the free disk space as enough).
    /// </summary>
    [Collection(TemplateRun.Collection)]
    public class TinRunTests : IDisposable
    {
        /// <summary>
        /// Compared as a sequence with the host's VirtualMachines names, so the deployment must
        /// create them in this order.
        /// </summary>
        private static readonly string[] Appliances = { "evvevex_hvsan1", "evvevex_hvsan2", "evvevex_winclient", "evvevex_linuxclient" };

        // The templates read the appliance images from images\win and images\linux beside them.
        private readonly string[] _imageFolders;

        public TinRunTests()
        {
            Estate.Reset();
            var root = Path.GetDirectoryName(typeof(TinHypervDeploymentTemplate).Assembly.Location);
            // Both paths end in a separator; the Windows and Linux images live in separate folders
            // so one can be removed alone.
            _imageFolders = new[] { Path.Combine(root, "images\\win\\"), Path.Combine(root, "images\\linux\\") };
            foreach (var folder in _imageFolders)
            {
                Directory.CreateDirectory(folder);
                // 4096 zero bytes; AMissingLinuxImageFailsTheHypervDeployment deletes the Linux
                // copy to make that image absent.
                File.WriteAllBytes(Path.Combine(folder, "system.vhdx"), new byte[4096]);
            }
        }

        public void Dispose()
        {
            // Recursive delete, so the image files go with their folders.
            foreach (var folder in _imageFolders)
                Directory.Delete(folder, true);
            Estate.Reset();
        }

        /// <summary>This machine: Windows Server 2016, where the trial runs.</summary>
        private static EstateMachine AddThisMachine()
        {
            var machine = Estate.Current.AddMachine("localhost", null);
            // Build 10.0.14393 is Windows Server 2016.
            machine.OsVersion = new Version(10, 0, 14393);
            return machine;
        }

        /// <summary>This machine with Hyper-V and one virtual switch.</summary>
        private static EstateMachine AddThisMachineAsHypervHost()
        {
            var machine = AddThisMachine();
            machine.Features.Add("Hyper-V");
            machine.Features.Add("Hyper-V-PowerShell");
            // This switch's name is the only inventory item the Host step should report.
            machine.Hyperv.Switches.Add(new EstateVirtualSwitch { Name = "Trial switch" });
            return machine;
        }

        [Fact]
        public void TheTrialDeploysOnThisMachineAsHypervHost()
        {
            var machine = AddThisMachineAsHypervHost();

            using (var run = new TemplateRun(typeof(TinHypervDeploymentTestTemplate)))
            {
                var configuration = ((TinHypervDeploymentTestTemplate)run.Template).Configuration;
                // Empty means every operation action has a method and at least one step that runs
                // it.
                Assert.Empty(TemplateRun.UnboundOrUnmapped(run.Template));
                run.Complete("Host");
                // After Host succeeds, Selection is the step where the inventory choice is made.
                Assert.Equal("Selection", run.SelectedStep);
                Assert.Equal(new[] { "Trial switch" }, configuration.InventoryItems.Select(i => i.Name));

                configuration.SelectedInventoryItem = configuration.InventoryItems[0];
                // Once an item is selected, validation reports no errors.
                Assert.Empty(configuration.Validate());
                run.Complete("Deployment");
            }

            Assert.Equal(Appliances, machine.VirtualMachines.Select(v => v.Name));
            var tin = EstateTinHost.Of(machine);
            Assert.All(tin.Appliances, a => Assert.Equal("Trial switch", a.SwitchName));
            Assert.Equal(2, tin.Find("hvsan1").Disks.Count);
            // 10ul << 30 is 10 × 2^30 bytes, so hvsan2's last disk is 10 GiB.
            Assert.Equal(10ul << 30, tin.Find("hvsan2").Disks.Last().Size);
            Assert.Contains("TinCommonCreatePoolsDisks.ps1", tin.Find("hvsan2").ProvisionedScripts);
            // The order of ProvisionedScripts is checked, so this script must run last on hvsan2.
            Assert.Equal("TinHypervNode3-4.ps1", tin.Find("hvsan2").ProvisionedScripts.Last());
            Assert.Equal("TinCommonNode44-grafana.sh", tin.Find("linuxclient").ProvisionedScripts.Last());
        }

        /// <summary>
        /// The Linux image is missing: the Linux client's deploy fails, and so does the deployment.
        /// </summary>
        [Fact]
        public void AMissingLinuxImageFailsTheHypervDeployment()
        {
            var machine = AddThisMachineAsHypervHost();
            // Only the Linux image goes; the Windows one stays, so the other appliances can still
            // deploy.
            File.Delete(Path.Combine(_imageFolders[1], "system.vhdx"));

            using (var run = new TemplateRun(typeof(TinHypervDeploymentTestTemplate)))
            {
                var configuration = ((TinHypervDeploymentTestTemplate)run.Template).Configuration;
                run.Complete("Host");
                configuration.SelectedInventoryItem = configuration.InventoryItems[0];

                // RunTo gives back the Deployment step's own result instead of asserting on it,
                // while every earlier action step must still succeed.
                Assert.Equal(ActionBlockRunResult.Failed, run.RunTo("Deployment"));
                Assert.True(run.Action("Deploy^RunBatch^Batch4").IsBad);
            }

            Assert.DoesNotContain("evvevex_linuxclient", machine.VirtualMachines.Select(v => v.Name));
        }

        [Fact]
        public void TheTrialDeploysOnAnEsxHost()
        {
            var machine = AddThisMachine();
            // The product carries the upgrade code that a fresh TinEsxDeploymentConfiguration
            // holds, at version 6.5.0.
            machine.Products.Add(new EstateProduct { Name = "PowerCLI", Version = new Version(6, 5, 0), UpgradeCode = new TinEsxDeploymentConfiguration().PowerCliUpgradeCode });
            var credential = new NetworkCredential("root", "Esx-Passw0rd");
            var esx = Estate.Current.AddMachine("127.0.0.41", credential);
            // 200L << 30 is 200 GiB; the single VMFS partition has 150 GiB free and its label
            // becomes the datastore's name.
            esx.Disks.Add(new EstateDisk { Number = 0, Size = 200L << 30, Partitions = { new EstatePartition { Number = 1, Size = 200L << 30, FreeSpace = 150L << 30, FileSystem = "VMFS", Label = "trial-store" } } });

            using (var run = new TemplateRun(typeof(TinEsxDeploymentTestTemplate)))
            {
                var configuration = ((TinEsxDeploymentTestTemplate)run.Template).Configuration;
                Assert.Empty(TemplateRun.UnboundOrUnmapped(run.Template));
                // The credential is the same instance the ESX machine was added with, so the
                // connection succeeds.
                configuration.EsxConnection = new StorableConnectionData { Host = "127.0.0.41", Credential = credential };
                run.Complete("Host");
                var datastore = Assert.Single(configuration.InventoryItems);
                Assert.Equal("trial-store", datastore.Name);

                configuration.SelectedInventoryItem = datastore;
                run.Complete("Deployment");
            }

            Assert.Equal(Appliances, esx.VirtualMachines.Select(v => v.Name));
            // Everything lands on the ESX host, nothing on this machine.
            Assert.Empty(machine.VirtualMachines);
            var tin = EstateTinHost.Of(esx);
            Assert.All(tin.Appliances, a => Assert.Equal("trial-store", a.DatastoreName));
            // Disk paths take the datastore form "[trial-store] evvevex_hvsan1/…".
            Assert.StartsWith("[trial-store] evvevex_hvsan1/", tin.Find("hvsan1").Disks.Last().Path);
            Assert.Equal(5, tin.Find("linuxclient").ProvisionedScripts.Count);
        }

        /// <summary>
        /// A mistyped password of the ESX host: the host step fails on its connection and stays,
        /// and nothing is deployed.
        /// </summary>
        [Fact]
        public void AWrongEsxPasswordKeepsTheHostStep()
        {
            AddThisMachine().Products.Add(new EstateProduct { Name = "PowerCLI", Version = new Version(12, 0), UpgradeCode = new TinEsxDeploymentConfiguration().PowerCliUpgradeCode });
            var esx = Estate.Current.AddMachine("127.0.0.42", new NetworkCredential("root", "Esx-Passw0rd"));

            using (var run = new TemplateRun(typeof(TinEsxDeploymentTestTemplate)))
            {
                var configuration = ((TinEsxDeploymentTestTemplate)run.Template).Configuration;
                // The password differs from the estate machine's by a trailing "!", so the
                // connection is refused.
                configuration.EsxConnection = new StorableConnectionData { Host = "127.0.0.42", Credential = new NetworkCredential("root", "Esx-Passw0rd!") };

                // The failure is in the Host step itself, so RunTo returns Failed without moving
                // on.
                Assert.Equal(ActionBlockRunResult.Failed, run.RunTo("Host"));
                Assert.Equal("Host", run.SelectedStep);
                Assert.True(run.Action("QueryData^Connect").IsBad);
                Assert.Equal("Unable to connect to ESX host 127.0.0.42", run.Action("QueryData^Connect").Details.Text);
                // The failed query left no inventory item selected, and validation names that
                // property.
                Assert.Contains(configuration.Validate(), r => r.Name == nameof(configuration.SelectedInventoryItem));
            }

            // Checked after the run is disposed: the failed Host step deployed nothing.
            Assert.Empty(esx.VirtualMachines);
        }
    }
}
