using System.Collections.Generic;
using System.Linq;
using System.Net;
using EvveVex.Executive.Scsi;
using EvveVex.Integrations.Common.Core;
using EvveVex.Integrations.Common.Pattern;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Workflow.Drivers;
using EvveVex.SmartDeployment.Stubs.Estate;
using EvveVex.SmartDeployment.Templates.Console;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.Depot;
using EvveVex.SmartDeployment.Templates.HostIntegration;
using EvveVex.SmartDeployment.Templates.SMP;
using EvveVex.SmartDeployment.Templates.Update;
using EvveVex.SmartDeployment.Templates.VasaProvider;
using EvveVex.SmartDeployment.Templates.SSV.HAPair;
using EvveVex.SmartDeployment.Templates.SSV.HAPairAdd;
using EvveVex.SmartDeployment.Templates.SSV.Install;
using EvveVex.SmartDeployment.Templates.SSV.ServerSide;
using EvveVex.SmartDeployment.Templates.SSV.ServerSideAdd;
using EvveVex.SmartDeployment.Templates.SSV.VDiskAdd;
using HAPairConfiguration = EvveVex.SmartDeployment.Templates.SSV.HAPair.Configuration;
using ServerSideConfiguration = EvveVex.SmartDeployment.Templates.SSV.ServerSide.Configuration;
using ServerSideAddConfiguration = EvveVex.SmartDeployment.Templates.SSV.ServerSideAdd.Configuration;
using VDiskAddConfiguration = EvveVex.SmartDeployment.Templates.SSV.VDiskAdd.Configuration;
using InstallConfiguration = EvveVex.SmartDeployment.Templates.SSV.Install.Configuration;
using Xunit;

namespace EvveVex.SmartDeployment.Tests.ServerTemplates
{
    /// <summary>
    /// Short runs of the EvveVex server templates of MainTemplateDepot (SSV, console, SMP, VASA
    /// provider, update, host integration), each on an estate of loopback-named machines, and
    /// harmless mistakes their validation catches.
    /// </summary>
    [Collection("Estate")]
    public class ServerTemplateRunTests
    {
        internal static readonly NetworkCredential Admin = new NetworkCredential("administrator", "Admin-Password1");

        private static readonly MainTemplateDepot Depot = new MainTemplateDepot();

        internal static Dictionary<string, string> Package(string name, string version, string upgradeCode) => new Dictionary<string, string>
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
        private static EstateMachine Machine(Estate estate, string name, string domain = "evvevex.test")
        {
            var machine = estate.AddMachine(name, Admin);
            // This machine keeps the name it is reached by; the others are in a test domain.
            if (!Estate.IsLocalName(name) && domain != null)
                machine.Domain = domain;
            machine.TrustsCurrentUser = true;
            var disk = new EstateDisk { Number = 0, Size = 200L << 30, IsBoot = true, PartitionStyle = EstatePartitionStyle.Gpt, FriendlyName = "System" };
            disk.Partitions.Add(new EstatePartition { Number = 1, DriveLetter = 'C', Size = 200L << 30, FreeSpace = 100L << 30, FileSystem = "NTFS" });
            machine.Disks.Add(disk);
            machine.Services["TrustedInstaller"] = new EstateService("TrustedInstaller", System.ServiceProcess.ServiceStartMode.Manual, System.ServiceProcess.ServiceControllerStatus.Stopped);
            return machine;
        }

        /// <summary>
        /// A server for the EvveVex server: three network adapters on DHCP and two raw disks.
        /// </summary>
        private static EstateMachine StorageServer(Estate estate, string name)
        {
            var machine = Machine(estate, name);
            for (var i = 1; i <= 3; i++)
            {
                machine.NetworkAdapters.Add(new EstateNetworkAdapter
                {
                    Name = "Ethernet " + i,
                    Description = "EvveVex test adapter #" + i,
                    DeviceId = name + "-nic" + i,
                    MacAddress = $"00-15-5D-00-{machine.GetHashCode() % 90 + 10:D2}-{i:D2}",
                    DhcpEnabled = true
                });
            }
            for (var i = 1; i <= 2; i++)
                machine.Disks.Add(new EstateDisk { Number = i, Size = 500L << 30, PartitionStyle = EstatePartitionStyle.Raw, FriendlyName = "Data " + i, UniqueId = name + "-disk" + i, SerialNumber = name + "-" + i });
            return machine;
        }

        internal const string DcsAdminPassword = "DcsAdmin-Password1";

        /// <summary>
        /// A storage server already running the EvveVex server (15.0.900.0) in a group of its own,
        /// with the DcsAdmin account of the group.
        /// </summary>
        internal static EstateMachine GroupMember(Estate estate, string name)
        {
            var machine = StorageServer(estate, name);
            var server = EstateServerGroup.Install(machine, new System.Version(15, 0, 900, 0), "Standard");
            // What the installer leaves: the product and its settings files in its folder.
            var product = new EstateEvveVexProduct
            {
                Name = "EvveVex Storage Server",
                Version = server.ProductBuild,
                UpgradeCode = new System.Guid(ServerUpgradeCode),
                InstallLocation = server.InstallPath,
                Publisher = "EvveVex",
                Kind = EvveVexProductKind.Executive,
                ProductType = "Standard"
            };
            product.Parts.UnionWith(new[] { EstateEvveVexProduct.Server, EstateEvveVexProduct.Console, EstateEvveVexProduct.Cmdlets });
            machine.Products.Add(product);
            machine.WriteFile(server.InstallPath + @"\EvveVex.Executive.CorePmf.dll.config", System.Text.Encoding.UTF8.GetBytes("<configuration />"));
            var dcsAdmin = new EstateUser("DcsAdmin", DcsAdminPassword);
            dcsAdmin.Groups.Add("Administrators");
            machine.LocalUsers["DcsAdmin"] = dcsAdmin;
            return machine;
        }

        /// <summary>
        /// Runs the template to its end. Each time it asks for a restart of this machine, the
        /// engine's file is stored, the machine restarts and the template is loaded again from the
        /// file, as the program does after the restart. Gives the run that ended and its result.
        /// </summary>
        private static (DepotRun Run, ActionBlockRunResult Result) RunThroughRestarts(DepotRun run, EstateMachine local, int restarts)
        {
            var result = run.RunToEnd();
            for (var i = 0; i < restarts && result == ActionBlockRunResult.RebootRequested; i++)
            {
                run.Engine.Store();
                local.Reboot();
                var resumed = new DepotRun(Depot, run);
                run.Dispose();
                run = resumed;
                result = run.RunToEnd();
            }
            return (run, result);
        }

        /// <summary>
        /// The virtual SAN step writes the server's logging settings through the administrative
        /// share of its machine; this machine here is not Windows, so the path is a plain file name
        /// in the working folder, which the test removes.
        /// </summary>
        private static void RemoveLoggingSettings(EstateMachine machine)
        {
            var settings = System.IO.Path.Combine(machine.EvveVex.Server.InstallPath, "EvveVex.Executive.CoreLogging.dll.config");
            System.IO.File.Delete(new System.Uri(settings).ToAdminShare(machine.Name).LocalPath);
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
            using (var run = new DepotRun(Depot, typeof(ConsoleTemplate)))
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
            using (var run = new DepotRun(Depot, typeof(ConsoleTemplate)))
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

        internal const string ServerUpgradeCode = "{3D3B5A5E-6B0A-4E5B-9C77-0B8C2A1D4E10}";

        /// <summary>
        /// The installer of the EvveVex server installs it on the server, whose restart the template
        /// then asks for; loaded again from its file after the restart, the template ends.
        /// </summary>
        [Fact]
        public void InstallInstallsTheServerAndEndsAfterTheRestart()
        {
            var estate = Estate.Reset();
            var machine = Machine(estate, "ssv-1");
            using (var run = new DepotRun(Depot, typeof(InstallTemplate)))
            {
                var configuration = (InstallConfiguration)run.Template.Configuration;
                configuration.Server1 = new StorableConnectionData { Host = "ssv-1", Credential = Admin };
                configuration.ProductType = "Standard";
                configuration.SSVPath[0] = run.WriteMsi("EvveVexStorageServer.msi", Package("EvveVex Storage Server", "15.0.900.0", ServerUpgradeCode));

                Assert.True(ActionBlockRunResult.RebootRequested == run.RunToEnd(), run.Failures());
                Assert.Equal(new System.Version(15, 0, 900, 0), machine.EvveVex.Server.ProductBuild);
                Assert.Equal("Restart", run.Engine.StepDriver.SelectedStep.NameKey);
                run.Engine.Store();

                using (var resumed = new DepotRun(Depot, run))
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
            using (var run = new DepotRun(Depot, typeof(InstallTemplate)))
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

        /// <summary>
        /// The pair's second server named as the first is caught before anything is installed.
        /// </summary>
        [Fact]
        public void HAPairValidationFindsTheSameServerTwice()
        {
            var estate = Estate.Reset();
            var machine = StorageServer(estate, "localhost");
            using (var run = new DepotRun(Depot, typeof(HAPairTemplate)))
            {
                var configuration = (HAPairConfiguration)run.Template.Configuration;
                configuration.Server1 = new StorableConnectionData { Host = "localhost", Credential = Admin };
                configuration.Server2 = new StorableConnectionData { Host = "localhost", Credential = Admin };
                configuration.EulaAccepted = true;

                Assert.Equal(ActionBlockRunResult.Failed, run.RunToEnd());
                Assert.Equal("ServerTwo", run.Engine.StepDriver.SelectedStep.NameKey);
                Assert.Equal(OperationActionResult.Success, run.Result("ServerOne^Connectivity"));
                Assert.Equal(OperationActionResult.Failed, run.Result("ServerTwo^Connectivity"));
                Assert.Null(machine.EvveVex.Server);
            }
        }

        /// <summary>
        /// Two bare servers become a pair: the EvveVex server on each, through their restarts, and
        /// one server group with a pool. The two are this machine under its own name and as
        /// localhost, which the template's look-up of both names tells apart without DNS only when
        /// the hosts file holds this machine's name.
        /// </summary>
        [Fact]
        public void HAPairMakesAPairOfTwoServers()
        {
            ClusterStorage.ClusterTemplateTests.AssertNamesStayLocal();
            var estate = Estate.Reset();
            var first = StorageServer(estate, System.Environment.MachineName);
            var second = StorageServer(estate, "localhost");
            var run = new DepotRun(Depot, typeof(HAPairTemplate));
            var configuration = (HAPairConfiguration)run.Template.Configuration;
            configuration.Server1 = new StorableConnectionData { Host = first.Name, Credential = Admin };
            configuration.Server2 = new StorableConnectionData { Host = "localhost", Credential = Admin };
            configuration.ProductType = "Standard";
            configuration.EulaAccepted = true;
            configuration.DcsAdminPassword = DcsAdminPassword;
            configuration.SSVPath[0] = configuration.SSVPath[1] = run.WriteMsi("EvveVexStorageServer.msi", Package("EvveVex Storage Server", "15.0.900.0", ServerUpgradeCode));

            var (ended, result) = RunThroughRestarts(run, first, 4);
            using (ended)
            {
                Assert.True(ActionBlockRunResult.Success == result, ended.Failures());
                Assert.True(ended.Template.Completed);
                Assert.Same(first.EvveVex.Server.Group, second.EvveVex.Server.Group);
                Assert.Equal(2, first.EvveVex.Server.Group.Servers.Count);
                Assert.NotEmpty(first.EvveVex.Server.Pools);
                Assert.NotEmpty(second.EvveVex.Server.Pools);
            }
        }

        /// <summary>
        /// A new server gets the EvveVex server and joins the group of an existing one.
        /// </summary>
        [Fact]
        public void HAPairAddJoinsTheServerGroup()
        {
            var estate = Estate.Reset();
            var member = GroupMember(estate, "pair-a");
            var added = StorageServer(estate, "localhost");
            var run = new DepotRun(Depot, typeof(HAPairAddTemplate));
            var configuration = (HAPairAddConfiguration)run.Template.Configuration;
            configuration.Server1 = new StorableConnectionData { Host = "localhost", Credential = Admin };
            configuration.Server2 = new StorableConnectionData { Host = "pair-a", Credential = Admin };
            configuration.ProductType = "Standard";
            configuration.EulaAccepted = true;
            configuration.DcsAdminPassword = DcsAdminPassword;
            configuration.SSVPath[0] = run.WriteMsi("EvveVexStorageServer.msi", Package("EvveVex Storage Server", "15.0.900.0", ServerUpgradeCode));

            var (ended, result) = RunThroughRestarts(run, added, 2);
            using (ended)
            {
                Assert.True(ActionBlockRunResult.Success == result, ended.Failures());
                Assert.True(ended.Template.Completed);
                Assert.Same(member.EvveVex.Server.Group, added.EvveVex.Server.Group);
                Assert.NotEmpty(added.EvveVex.Server.Pools);
            }
        }

        /// <summary>
        /// This machine becomes a virtual SAN node: the EvveVex server with its cache, a pool, and
        /// a mirrored virtual disk served to itself, formatted.
        /// </summary>
        [Fact]
        public void ServerSideMakesAVirtualSanNodeWithAVirtualDisk()
        {
            var estate = Estate.Reset();
            var node = StorageServer(estate, "localhost");
            var run = new DepotRun(Depot, typeof(ServerSideTemplate));
            var configuration = (ServerSideConfiguration)run.Template.Configuration;
            configuration.Server1 = new StorableConnectionData { Host = "localhost", Credential = Admin };
            configuration.ProductType = "VSAN";
            configuration.EulaAccepted = true;
            configuration.DcsAdminPassword = DcsAdminPassword;
            configuration.CacheSize[0] = "4";
            configuration.SSVPath[0] = run.WriteMsi("EvveVexStorageServer.msi", Package("EvveVex Storage Server", "15.0.900.0", ServerUpgradeCode));
            configuration.VD.StorageDiskName = "VirtualDisk1";
            configuration.VD.StorageDiskSize = "100";

            var (ended, result) = RunThroughRestarts(run, node, 3);
            using (ended)
            {
                Assert.True(ActionBlockRunResult.Success == result, ended.Failures());
                Assert.True(ended.Template.Completed);
                var server = node.EvveVex.Server;
                Assert.Equal(4L << 30, server.CacheSize);
                Assert.NotEmpty(server.Pools);
                Assert.Contains(server.Group.VirtualDisks, disk => disk.Name == "VirtualDisk1");
                RemoveLoggingSettings(node);
            }
        }

        /// <summary>
        /// This machine becomes a virtual SAN node of an existing group, with a virtual disk.
        /// </summary>
        [Fact]
        public void ServerSideAddAddsAVirtualSanNodeToTheGroup()
        {
            var estate = Estate.Reset();
            var member = GroupMember(estate, "vsan-a");
            var node = StorageServer(estate, "localhost");
            var run = new DepotRun(Depot, typeof(ServerSideAddTemplate));
            var configuration = (ServerSideAddConfiguration)run.Template.Configuration;
            configuration.Server1 = new StorableConnectionData { Host = "localhost", Credential = Admin };
            configuration.Server2 = new StorableConnectionData { Host = "vsan-a", Credential = Admin };
            configuration.ProductType = "Standard";
            configuration.EulaAccepted = true;
            configuration.DcsAdminPassword = DcsAdminPassword;
            configuration.CacheSize[0] = "2";
            configuration.SSVPath[0] = run.WriteMsi("EvveVexStorageServer.msi", Package("EvveVex Storage Server", "15.0.900.0", ServerUpgradeCode));
            configuration.VD.StorageDiskName = "VirtualDisk2";
            configuration.VD.StorageDiskSize = "50";

            var (ended, result) = RunThroughRestarts(run, node, 3);
            using (ended)
            {
                Assert.True(ActionBlockRunResult.Success == result, ended.Failures());
                Assert.True(ended.Template.Completed);
                Assert.Same(member.EvveVex.Server.Group, node.EvveVex.Server.Group);
                Assert.Contains(node.EvveVex.Server.Group.VirtualDisks, disk => disk.Name == "VirtualDisk2");
                RemoveLoggingSettings(node);
            }
        }

        /// <summary>
        /// A virtual disk added on a virtual SAN node; a second one of the same name is caught.
        /// </summary>
        [Fact]
        public void VDiskAddCreatesAVirtualDiskAndRefusesItsNameTwice()
        {
            var estate = Estate.Reset();
            var node = StorageServer(estate, "localhost");
            EstateServerGroup.Install(node, new System.Version(15, 0, 900, 0), "VSAN");
            node.EvveVex.Server.Pools.Add(new EstatePool { Name = "Disk pool 1", Capacity = 1L << 40 });
            // The node's first adapter serves hosts (the front-end role a virtual SAN node gives it).
            ExecutiveRules.ReadPorts(node.EvveVex.Server).First(port => port.Type == ScsiPortType.iSCSI).Role = PortRole.Frontend;
            foreach (var name in new[] { "VirtualDisk3", "VirtualDisk3" })
            {
                using (var run = new DepotRun(Depot, typeof(VDiskAddTemplate)))
                {
                    var configuration = (VDiskAddConfiguration)run.Template.Configuration;
                    configuration.Server1 = new StorableConnectionData { Host = "localhost", Credential = Admin };
                    configuration.VD.StorageDiskName = name;
                    configuration.VD.StorageDiskSize = "20";
                    var result = run.RunToEnd();
                    if (node.EvveVex.Server.Group.VirtualDisks.Count(disk => disk.Name == name) == 1 && result == ActionBlockRunResult.Failed)
                    {
                        Assert.Equal(OperationActionResult.Failed, run.Result("Validate"));
                        Assert.Equal("Server", run.Engine.StepDriver.SelectedStep.NameKey);
                        continue;
                    }
                    Assert.True(ActionBlockRunResult.Success == result, run.Failures());
                    Assert.Contains(node.EvveVex.Server.Group.VirtualDisks, disk => disk.Name == name && disk.ServedTo.Count > 0);
                }
            }
            Assert.Single(node.EvveVex.Server.Group.VirtualDisks);
        }

        private const string SmpUpgradeCode = "{88C86F51-40A4-4645-ABBF-BC17C288CE49}";

        /// <summary>
        /// Installs the storage management provider on the host with the SmpProvider template,
        /// registering the server group as its storage array unless it is null.
        /// </summary>
        private static void InstallProvider(string host, string serverGroup, string version)
        {
            using (var run = new DepotRun(Depot, typeof(SmpProviderTemplate)))
            {
                var configuration = (SmpProviderConfiguration)run.Template.Configuration;
                configuration.NodeConnection = new StorableConnectionData { Host = host, Credential = Admin };
                configuration.StorageArrayConnection = new StorableConnectionData { Host = serverGroup, Credential = Admin };
                configuration.Skip = serverGroup == null;
                configuration.EulaAccepted = true;
                configuration.InstallerPath = run.WriteMsi("EvveVexStorageManagementProvider.msi", Package("EvveVex Storage Management Provider", version, SmpUpgradeCode));
                Assert.True(ActionBlockRunResult.Success == run.RunToEnd(), run.Failures());
                Assert.True(run.Template.Completed);
            }
        }

        [Fact]
        public void SmpProviderInstallsTheProviderAndAddsTheServerGroup()
        {
            var estate = Estate.Reset();
            var group = GroupMember(estate, "group-1");
            var host = Machine(estate, "smp-1");
            InstallProvider("smp-1", "group-1", "2.0.100.0");
            Assert.Contains(host.Products, product => product.UpgradeCode == SmpRules.UpgradeCode && product.Version == new System.Version(2, 0, 100, 0));
            Assert.Contains(host.EvveVex.Smp.StorageArrays, array => array.GroupId == group.EvveVex.Server.Group.Id);
        }

        /// <summary>
        /// The provider installed without a storage array, the SmpStorageArray template adds the
        /// server group; the provider's licence left unaccepted stops an install.
        /// </summary>
        [Fact]
        public void SmpStorageArrayAddsTheServerGroupToAnInstalledProvider()
        {
            var estate = Estate.Reset();
            var group = GroupMember(estate, "group-2");
            var host = Machine(estate, "smp-2");
            InstallProvider("smp-2", null, "2.0.100.0");
            Assert.Empty(host.EvveVex.Smp.StorageArrays);

            using (var run = new DepotRun(Depot, typeof(SmpStorageArrayTemplate)))
            {
                var configuration = (SmpStorageArrayConfiguration)run.Template.Configuration;
                configuration.NodeConnection = new StorableConnectionData { Host = "smp-2", Credential = Admin };
                configuration.StorageArrayConnection = new StorableConnectionData { Host = "group-2", Credential = Admin };
                Assert.True(ActionBlockRunResult.Success == run.RunToEnd(), run.Failures());
            }
            Assert.Contains(host.EvveVex.Smp.StorageArrays, array => array.GroupId == group.EvveVex.Server.Group.Id);

            var other = Machine(estate, "smp-3");
            using (var run = new DepotRun(Depot, typeof(SmpProviderTemplate)))
            {
                var configuration = (SmpProviderConfiguration)run.Template.Configuration;
                configuration.NodeConnection = new StorableConnectionData { Host = "smp-3", Credential = Admin };
                configuration.Skip = true;
                Assert.Equal(ActionBlockRunResult.Failed, run.RunToEnd());
                Assert.Equal(OperationActionResult.Failed, run.Result("Eula"));
            }
            Assert.DoesNotContain(other.Products, product => product.UpgradeCode == SmpRules.UpgradeCode);
        }

        [Fact]
        public void SmpProviderUpdateUpdatesEachProvider()
        {
            var estate = Estate.Reset();
            var hosts = new[] { Machine(estate, "smp-4"), Machine(estate, "smp-5") };
            InstallProvider("smp-4", null, "2.0.100.0");
            InstallProvider("smp-5", null, "2.0.100.0");
            using (var run = new DepotRun(Depot, typeof(SmpProviderUpdateTemplate)))
            {
                var configuration = (SmpProviderUpdateConfiguration)run.Template.Configuration;
                configuration.Providers = hosts.Select(host => new StorableSmpProviderData { Host = host.Name, Credential = Admin }).ToList();
                configuration.InstallerPath = run.WriteMsi("EvveVexStorageManagementProvider.msi", Package("EvveVex Storage Management Provider", "2.1.0.0", SmpUpgradeCode));
                Assert.True(ActionBlockRunResult.Success == run.RunToEnd(), run.Failures());
                Assert.True(run.Template.Completed);
                Assert.Equal(2, run.Template.Actions["Installation^Providers"].Children.Count);
            }
            foreach (var host in hosts)
                Assert.Contains(host.Products, product => product.UpgradeCode == SmpRules.UpgradeCode && product.Version == new System.Version(2, 1, 0, 0));
        }

        private static readonly NetworkCredential VCenterAdmin = new NetworkCredential("administrator@vsphere.local", "VCenter-Password1");

        /// <summary>The name of the VASA provider product that its setup must carry.</summary>
        private static string VasaProductName => new System.Resources.ResourceManager(
            "EvveVex.SmartDeployment.Templates.VasaProvider.VasaProviderResources", typeof(VasaProviderTemplate).Assembly).GetString("VasaProviderProductName");

        private static VasaProviderConfiguration VasaSettings(DepotRun run, string node, string version)
        {
            var configuration = (VasaProviderConfiguration)run.Template.Configuration;
            configuration.NodeConnection = new StorableConnectionData { Host = node, Credential = Admin };
            configuration.VimConnection = new StorableConnectionData { Host = "vcenter-1", Credential = VCenterAdmin };
            configuration.EulaAccepted = true;
            configuration.DcsVasaPassword = "DcsVasa-Password1";
            configuration.InstallerPath = run.WriteSetup("VasaProviderSetup.exe", VasaProductName, version);
            return configuration;
        }

        /// <summary>
        /// The VASA provider installed on the server of a group and registered in vCenter; its
        /// licence left unaccepted is caught first, and the run, stored and loaded again from its
        /// file, keeps the port chosen.
        /// </summary>
        [Fact]
        public void VasaProviderInstallsAndRegistersTheProvider()
        {
            var estate = Estate.Reset();
            var server = Machine(estate, "vasa-1", null);
            EstateServerGroup.Install(server, new System.Version(15, 0, 900, 0), "Standard").Group.MirrorTrunkMappingEnabled = true;
            estate.AddVCenter("vcenter-1", VCenterAdmin);
            using (var run = new DepotRun(Depot, typeof(VasaProviderTemplate)))
            {
                var configuration = VasaSettings(run, "vasa-1", "2.1.0.0");
                configuration.EulaAccepted = false;
                Assert.Equal(ActionBlockRunResult.Failed, run.RunToEnd());
                Assert.Equal("Eula", run.Engine.StepDriver.SelectedStep.NameKey);

                configuration.EulaAccepted = true;
                configuration.Port = 8445;
                run.Engine.Store();
                using (var resumed = new DepotRun(Depot, run))
                {
                    Assert.Equal(8445, ((VasaProviderConfiguration)resumed.Template.Configuration).Port);
                    Assert.True(ActionBlockRunResult.Success == resumed.RunToEnd(), resumed.Failures());
                    Assert.True(resumed.Template.Completed);
                }
            }
            Assert.Equal(new System.Version(2, 1, 0, 0), server.EvveVex.VasaProvider.Version);
            Assert.Equal(8445, server.EvveVex.VasaProvider.Port);
            Assert.Contains(estate.VCenters.Single().VasaProviders, provider => provider.Host.StartsWith("vasa-1"));
        }

        /// <summary>
        /// A group of one server with the VASA provider installed and registered (by the
        /// VasaProvider template), then a second server joined to the group.
        /// </summary>
        private static (EstateMachine First, EstateMachine Second) VasaGroup(Estate estate, string first, string second)
        {
            var one = Machine(estate, first, null);
            var group = EstateServerGroup.Install(one, new System.Version(15, 0, 900, 0), "Standard").Group;
            group.MirrorTrunkMappingEnabled = true;
            estate.AddVCenter("vcenter-1", VCenterAdmin);
            using (var run = new DepotRun(Depot, typeof(VasaProviderTemplate)))
            {
                VasaSettings(run, first, "2.1.0.0");
                Assert.True(ActionBlockRunResult.Success == run.RunToEnd(), run.Failures());
            }
            return (one, JoinedServer(estate, group, second));
        }

        /// <summary>A new server of the estate joined to the group, running the EvveVex server.</summary>
        private static EstateMachine JoinedServer(Estate estate, EstateServerGroup group, string name)
        {
            var machine = Machine(estate, name, null);
            var server = new EstateServer(name, group) { ProductBuild = new System.Version(15, 0, 900, 0), ProductType = "Standard" };
            group.Servers.Add(server);
            machine.EvveVex.Server = server;
            machine.Services[EstateServer.ServiceName] = new EstateService(EstateServer.ServiceName, System.ServiceProcess.ServiceStartMode.Automatic, System.ServiceProcess.ServiceControllerStatus.Running);
            return machine;
        }

        /// <summary>
        /// The VASA provider installed on a group of two servers from its second server: the group
        /// is registered as a storage array with the active provider, the first server's.
        /// </summary>
        [Fact]
        public void VasaProviderRegistersTheArrayWithTheActiveProvider()
        {
            var estate = Estate.Reset();
            var one = Machine(estate, "vasa-5", null);
            var group = EstateServerGroup.Install(one, new System.Version(15, 0, 900, 0), "Standard").Group;
            group.MirrorTrunkMappingEnabled = true;
            var two = JoinedServer(estate, group, "vasa-6");
            estate.AddVCenter("vcenter-1", VCenterAdmin);
            using (var run = new DepotRun(Depot, typeof(VasaProviderTemplate)))
            {
                var configuration = VasaSettings(run, "vasa-6", "2.1.0.0");
                Assert.True(ActionBlockRunResult.Success == run.RunToEnd(), run.Failures());
                Assert.Equal("vasa-5", configuration.ProviderActiveHost);
            }
            Assert.Contains(one.EvveVex.VasaProvider.StorageArrays, array => array.StartsWith("vasa-6"));
            Assert.Empty(two.EvveVex.VasaProvider.StorageArrays);
        }

        /// <summary>
        /// The VASA provider added on the group's new server, its settings copied from the active
        /// provider and the new provider registered in vCenter.
        /// </summary>
        [Fact]
        public void VasaProviderNodeAddsTheProviderOnANewServer()
        {
            var estate = Estate.Reset();
            var (_, second) = VasaGroup(estate, "vasa-2", "vasa-3");
            using (var run = new DepotRun(Depot, typeof(VasaProviderNodeTemplate)))
            {
                var configuration = (VasaProviderNodeConfiguration)run.Template.Configuration;
                configuration.NodeConnection = new StorableConnectionData { Host = "vasa-3", Credential = Admin };
                configuration.VimConnection = new StorableConnectionData { Host = "vcenter-1", Credential = VCenterAdmin };
                configuration.EulaAccepted = true;
                configuration.DcsVasaPassword = "DcsVasa-Password1";
                configuration.InstallerPath = run.WriteSetup("VasaProviderSetup.exe", VasaProductName, "2.1.0.0");
                Assert.True(ActionBlockRunResult.Success == run.RunToEnd(), run.Failures());
                Assert.True(run.Template.Completed);
            }
            Assert.Equal(new System.Version(2, 1, 0, 0), second.EvveVex.VasaProvider.Version);
            Assert.Contains(estate.VCenters.Single().VasaProviders, provider => provider.Host.StartsWith("vasa-3"));
        }

        /// <summary>
        /// The VASA providers of the group updated to a newer setup and registered again.
        /// </summary>
        [Fact]
        public void VasaProviderUpdateUpdatesTheProviders()
        {
            var estate = Estate.Reset();
            var one = Machine(estate, "vasa-4", null);
            EstateServerGroup.Install(one, new System.Version(15, 0, 900, 0), "Standard").Group.MirrorTrunkMappingEnabled = true;
            estate.AddVCenter("vcenter-1", VCenterAdmin);
            using (var run = new DepotRun(Depot, typeof(VasaProviderTemplate)))
            {
                VasaSettings(run, "vasa-4", "2.1.0.0");
                Assert.True(ActionBlockRunResult.Success == run.RunToEnd(), run.Failures());
            }
            using (var run = new DepotRun(Depot, typeof(VasaProviderUpdateTemplate)))
            {
                var configuration = (VasaProviderUpdateConfiguration)run.Template.Configuration;
                configuration.NodeConnection = new StorableConnectionData { Host = "vasa-4", Credential = Admin };
                configuration.VimConnection = new StorableConnectionData { Host = "vcenter-1", Credential = VCenterAdmin };
                configuration.EulaAccepted = true;
                configuration.DcsVasaPassword = "DcsVasa-Password1";
                configuration.InstallerPath = run.WriteSetup("VasaProviderSetup.exe", VasaProductName, "2.2.0.0");
                Assert.True(ActionBlockRunResult.Success == run.RunToEnd(), run.Failures());
                Assert.True(run.Template.Completed);
            }
            Assert.Equal(new System.Version(2, 2, 0, 0), one.EvveVex.VasaProvider.Version);
            Assert.Single(estate.VCenters.Single().VasaProviders);
        }

        /// <summary>
        /// The server group of this machine updated to a newer build: validated, backed up, the
        /// server updated and restarted (the template loaded again from its file), and a support
        /// bundle collected.
        /// </summary>
        [Fact]
        public void UpdateUpdatesTheServerGroup()
        {
            var estate = Estate.Reset();
            var machine = GroupMember(estate, "localhost");
            var run = new DepotRun(Depot, typeof(UpdateTemplate));
            var configuration = (UpdateConfiguration)run.Template.Configuration;
            configuration.InitialServer = new StorableConnectionData { Host = "localhost", Credential = Admin };
            configuration.ProductType = "Standard";
            configuration.EulaAccepted = true;
            configuration.DcsAdminPassword = DcsAdminPassword;
            configuration.WaitHostsDelay = 0;
            configuration.WaitVirtualDisksDelay = 0;
            configuration.InstallerPath = run.WriteMsi("EvveVexStorageServer.msi", Package("EvveVex Storage Server", "15.0.1000.0", ServerUpgradeCode));

            var (ended, result) = RunThroughRestarts(run, machine, 2);
            using (ended)
            {
                Assert.True(ActionBlockRunResult.Success == result, ended.Failures());
                Assert.True(ended.Template.Completed);
                Assert.Equal(new System.Version(15, 0, 1000, 0), machine.EvveVex.Server.ProductBuild);
                Assert.True(machine.EvveVex.Server.IsRunning);
            }
        }

        private static HostIntegrationConfiguration HostIntegrationSettings(DepotRun run, NetworkCredential hostCredential)
        {
            var configuration = (HostIntegrationConfiguration)run.Template.Configuration;
            configuration.EulaAccepted = true;
            configuration.InstallerPath = run.WriteMsi("EvveVexHostIntegrationKit.msi", Package("EvveVex Host Integration Kit", "15.0.900.0", "{6A1F3C52-0D4B-4E4F-8E2A-5B7C9D0E1F23}"));
            configuration.Hosts.Add(new StorableHostIntegrationData { Host = "host-1", Credential = hostCredential, InstallMpio = true });
            configuration.ServerGroups.Add(new StorableRegistrationData { Host = "group-h", Credential = Admin });
            return configuration;
        }

        /// <summary>
        /// The host integration kit's checks of a host and a server group pass, and the plan puts
        /// one step a host (its install, its registration with the server group, its restart) into
        /// the template, every action of them bound. (The install itself copies the setup through
        /// the host's administrative share with the system's file calls, which this machine cannot
        /// reach, so the run stops at the plan.)
        /// </summary>
        [Fact]
        public void HostIntegrationChecksAndPlansTheHostsInstall()
        {
            var estate = Estate.Reset();
            var member = GroupMember(estate, "group-h");
            ExecutiveRules.ReadPorts(member.EvveVex.Server).First(port => port.Type == ScsiPortType.iSCSI).Role = PortRole.Frontend;
            Machine(estate, "host-1");
            using (var run = new DepotRun(Depot, typeof(HostIntegrationTemplate)))
            {
                HostIntegrationSettings(run, Admin);
                Assert.True(ActionBlockRunResult.Success == run.RunToEnd("Installer"), run.Failures());

                var hostStep = run.Template.Steps["Installation"].Children.Single();
                Assert.Equal("host-1", hostStep.Data.TagData()[0]);
                Assert.Equal(hostStep, run.Engine.StepDriver.SelectedStep);
                var hostActions = run.Template.StepActionMap.GetActions(hostStep).Select(action => action.Name).ToList();
                Assert.Equal(new[] { "Certificate", "Distribute", "Run", "Cleanup", "Hotfixes" }, hostActions);
                var registration = run.Template.StepActionMap.GetActions(hostStep.Children[0].Children.Single()).Select(action => action.Name);
                Assert.Equal(new[] { "Discovery", "iSCSIInitiator", "iSCSIConnect", "Rediscovery", "Client" }, registration);
                Assert.Equal("Reboot", run.Template.StepActionMap.GetActions(hostStep.Children[1]).Single().Name);
                Assert.Empty(TemplateMetaCheck.Unbound(run.Template));
            }
        }

        /// <summary>
        /// A host that has the kit of the setup's build with its multipath part already is left
        /// as it is (nothing copied, installed or restarted) and is registered with the server
        /// group: its iSCSI initiator is connected to the group's front-end port and the host is a
        /// client of the group, to the run's end. (Its rediscovery of the group's ports waits for
        /// two rescans of 15 seconds, as the template asks.)
        /// </summary>
        [Fact]
        public void HostIntegrationRegistersAHostThatHasTheKit()
        {
            var estate = Estate.Reset();
            var member = GroupMember(estate, "group-h");
            var frontEnd = ExecutiveRules.ReadPorts(member.EvveVex.Server).First(port => port.Type == ScsiPortType.iSCSI);
            frontEnd.Role = PortRole.Frontend;
            ExecutiveRules.AdapterOf(member.EvveVex.Server, frontEnd).Addresses.Add(IPAddress.Parse("127.0.0.31"));
            var host = Machine(estate, "host-1");
            host.Services["MSiSCSI"] = new EstateService("MSiSCSI", System.ServiceProcess.ServiceStartMode.Manual, System.ServiceProcess.ServiceControllerStatus.Stopped);
            var kit = new EstateEvveVexProduct { Name = "EvveVex Host Integration Kit", Version = new System.Version(15, 0, 900, 0), Publisher = "EvveVex", Kind = EvveVexProductKind.IntegrationKit };
            kit.Parts.Add(EstateEvveVexProduct.Mpio);
            host.Products.Add(kit);
            using (var run = new DepotRun(Depot, typeof(HostIntegrationTemplate)))
            {
                HostIntegrationSettings(run, Admin).Registration = true;
                Assert.True(ActionBlockRunResult.Success == run.RunToEnd(), run.Failures());
                Assert.True(run.Template.Completed);
            }
            Assert.Same(kit, Assert.Single(host.Products));
            Assert.Contains(member.EvveVex.Server.Group.Clients, client => client.Ports.Contains(host.GetIscsiInitiatorName(), System.StringComparer.OrdinalIgnoreCase));
            Assert.Contains(host.IscsiSessions, session => session.TargetPortal == "127.0.0.31" && session.TargetName == frontEnd.PortName);
        }

        [Fact]
        public void HostIntegrationValidationFindsAWrongPassword()
        {
            var estate = Estate.Reset();
            GroupMember(estate, "group-h");
            Machine(estate, "host-1");
            using (var run = new DepotRun(Depot, typeof(HostIntegrationTemplate)))
            {
                HostIntegrationSettings(run, new NetworkCredential("administrator", "wrong"));
                Assert.Equal(ActionBlockRunResult.Failed, run.RunToEnd());
                Assert.Equal("Validation", run.Engine.StepDriver.SelectedStep.NameKey);
                Assert.Equal(OperationActionResult.Failed, run.Result("Validation^Host^Connection"));
                Assert.Empty(run.Template.Steps["Installation"].Children);
            }
        }
    }
}
