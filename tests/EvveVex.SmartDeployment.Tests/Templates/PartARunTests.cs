using System.Collections.Generic;
using System.Linq;
using System.Net;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Stubs.Estate;
using EvveVex.SmartDeployment.Templates.Console;
using EvveVex.SmartDeployment.Templates.Depot;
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
        /// A Windows server of the estate with a system disk of 100 GB free; never in DNS.
        /// </summary>
        private static EstateMachine Machine(Estate estate, string name)
        {
            var machine = estate.AddMachine(name, Admin);
            machine.Domain = "evvevex.test";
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

                Assert.True(run.RunToEnd(), run.Failures());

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

                Assert.False(run.RunToEnd());
                Assert.Equal("Host", run.Engine.StepDriver.SelectedStep.NameKey);
                Assert.True(((OperationAction)run.Template.Actions["Host^Connection"].Data).IsBad);
                Assert.Empty(estate.Machines[0].Products);
            }
        }
    }
}
