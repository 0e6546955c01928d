using System.Collections.Generic;
using System.Linq;
using System.Net;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Workflow.Drivers;
using EvveVex.SmartDeployment.Stubs.Estate;
using EvveVex.SmartDeployment.Templates.Console;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.Depot;
using EvveVex.SmartDeployment.Templates.SSV.Install;
using InstallConfiguration = EvveVex.SmartDeployment.Templates.SSV.Install.Configuration;
using Xunit;

namespace EvveVex.SmartDeployment.Tests.Templates
{
    /// <summary>
    /// Short runs of the templates of MainTemplateDepot whose metas are in part A, each on an
    /// estate of loopback-named machines, and harmless mistakes their validation catches.
    /// </summary>
    [Collection("Estate")]
    public class PartARunTests
    {
        private static readonly NetworkCredential Admin = new NetworkCredential("administrator", "Admin-Password1");

        private static readonly MainTemplateDepot Depot = new MainTemplateDepot();

        private static Dictionary<string, string> Package(string name, string version, string upgradeCode) => new Dictionary<string, string>
        {
            ["ProductName"] = name,
            ["ProductVersion"] = version,
            ["Manufacturer"] = "EvveVex",
            ["UpgradeCode"] = upgradeCode,
            ["ProductCode"] = "{" + System.Guid.NewGuid().ToString().ToUpperInvariant() + "}"
        };

        /// <summary>
        /// A Windows server of the estate in a domain that trusts the caller, with a system disk of
        /// 100 GB free; never in DNS.
        /// </summary>
        private static EstateMachine Machine(Estate estate, string name)
        {
            var machine = estate.AddMachine(name, Admin);
            machine.Domain = "evvevex.test";
            machine.TrustsCurrentUser = true;
            var disk = new EstateDisk { Number = 0, Size = 200L << 30, IsBoot = true, PartitionStyle = EstatePartitionStyle.Gpt, FriendlyName = "System" };
            disk.Partitions.Add(new EstatePartition { Number = 1, DriveLetter = 'C', Size = 200L << 30, FreeSpace = 100L << 30, FileSystem = "NTFS" });
            machine.Disks.Add(disk);
            return machine;
        }

        private static EstateMachine Workstation(Estate estate, string name)
        {
            var machine = Machine(estate, name);
            machine.ProductType = ProductType.Workstation;
            machine.OperatingSystemSku = 48;
            return machine;
        }

        [Fact]
        public void ConsoleInstallsTheConsoleOnEachHost()
        {
            var estate = Estate.Reset();
            Workstation(estate, "console-1");
            Workstation(estate, "console-2");
            using (var run = new TemplateRun(Depot, typeof(ConsoleTemplate)))
            {
                var configuration = (ConsoleConfiguration)run.Template.Configuration;
                configuration.ProductType = "Standard";
                configuration.InstallerPath = run.WriteMsi("EvveVexStorageServer.msi", Package("EvveVex Storage Server", "15.0.900.0", "{3D3B5A5E-6B0A-4E5B-9C77-0B8C2A1D4E10}"));
                configuration.ConsoleHosts = new List<StorableConsoleHostData>
                {
                    new StorableConsoleHostData { Host = "console-1", Credential = Admin },
                    new StorableConsoleHostData { Host = "console-2", Credential = Admin }
                };

                Assert.True(ActionBlockRunResult.Success == run.RunToEnd(), run.Failures());

                Assert.Equal("EULA", run.Template.Steps.Children[2].Name);
                foreach (var machine in estate.Machines)
                    Assert.Contains(machine.Products.OfType<EstateEvveVexProduct>(), product => product.Parts.Contains(EstateEvveVexProduct.Console));
                Assert.True(run.Template.Completed);
            }
        }

        [Fact]
        public void ConsoleValidationFindsAWrongPassword()
        {
            var estate = Estate.Reset();
            Workstation(estate, "console-3");
            using (var run = new TemplateRun(Depot, typeof(ConsoleTemplate)))
            {
                var configuration = (ConsoleConfiguration)run.Template.Configuration;
                configuration.ProductType = "Standard";
                configuration.ConsoleHosts = new List<StorableConsoleHostData>
                {
                    new StorableConsoleHostData { Host = "console-3", Credential = new NetworkCredential("administrator", "wrong") }
                };

                Assert.Equal(ActionBlockRunResult.Failed, run.RunToEnd());
                Assert.Equal("Host", run.Engine.StepDriver.SelectedStep.NameKey);
                Assert.True(((OperationAction)run.Template.Actions["Host^Connection"].Data).IsBad);
                Assert.Empty(estate.Machines[0].Products);
            }
        }

        private const string ServerUpgradeCode = "{3D3B5A5E-6B0A-4E5B-9C77-0B8C2A1D4E10}";

        /// <summary>
        /// The installer of the EvveVex server installs it on the server, whose restart the template
        /// then asks for; loaded again from its file after the restart, the template ends.
        /// </summary>
        [Fact]
        public void InstallInstallsTheServerAndEndsAfterTheRestart()
        {
            var estate = Estate.Reset();
            var machine = Machine(estate, "ssv-1");
            using (var run = new TemplateRun(Depot, typeof(InstallTemplate)))
            {
                var configuration = (InstallConfiguration)run.Template.Configuration;
                configuration.Server1 = new StorableConnectionData { Host = "ssv-1", Credential = Admin };
                configuration.ProductType = "Standard";
                configuration.SSVPath[0] = run.WriteMsi("EvveVexStorageServer.msi", Package("EvveVex Storage Server", "15.0.900.0", ServerUpgradeCode));

                Assert.True(ActionBlockRunResult.RebootRequested == run.RunToEnd(), run.Failures());
                Assert.Equal(new System.Version(15, 0, 900, 0), machine.EvveVex.Server.ProductBuild);
                Assert.Equal("Restart", run.Engine.StepDriver.SelectedStep.NameKey);
                run.Engine.Store();

                using (var resumed = new TemplateRun(Depot, run))
                {
                    Assert.Equal("Restart", resumed.Engine.StepDriver.SelectedStep.NameKey);
                    Assert.Equal("ssv-1", ((InstallConfiguration)resumed.Template.Configuration).Server1.Host);
                    Assert.Equal(ActionBlockRunResult.Success, resumed.RunToEnd());
                    Assert.True(resumed.Template.Completed);
                    Assert.Equal("Finish", resumed.Engine.StepDriver.SelectedStep.NameKey);
                }
            }
        }

        /// <summary>
        /// Less memory than the server wants is a warning; an installer left empty stops the run
        /// before anything is installed.
        /// </summary>
        [Fact]
        public void InstallValidationFindsAnEmptyInstallerPath()
        {
            var estate = Estate.Reset();
            var machine = Machine(estate, "ssv-2");
            machine.MemoryBytes = 4L << 30;
            using (var run = new TemplateRun(Depot, typeof(InstallTemplate)))
            {
                var configuration = (InstallConfiguration)run.Template.Configuration;
                configuration.Server1 = new StorableConnectionData { Host = "ssv-2", Credential = Admin };
                Assert.Equal(ActionBlockRunResult.Failed, run.RunToEnd());
                Assert.Equal(OperationActionResult.Warning, run.Result("ServerOne^Prerequisites^Hardware^RAM"));
                Assert.Equal("Installer", run.Engine.StepDriver.SelectedStep.NameKey);
                Assert.Equal(OperationActionResult.Failed, run.Result("ServerOne^Setup^InstallerCompatibility^InstallerVersion"));
                Assert.Null(machine.EvveVex.Server);
            }
        }
    }
}
