/*
 * Runs the base-OS cluster templates against a stub estate of two machines. RunCluster is the
 * shared path. It asserts the preconditions, builds the machines, writes a server installer for
 * Build and starts the template with the common settings. It then lets each test fill in its own
 * section, runs to Done and deletes the installer even when the run fails. Afterwards it checks
 * that both machines hold one server group and one cluster with a witness disk. Only then does it
 * hand the machines to the test's own checks.
 */
using System;
using System.IO;
using System.Linq;
using EvveVex.SmartDeployment.Actions;
using EvveVex.SmartDeployment.Stubs.Estate;
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs.Share;
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs.VDI;
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs.VM;
using EvveVex.SmartDeployment.Templates.Depot;
using Xunit;
using BaseOsConfiguration = EvveVex.SmartDeployment.Templates.BaseOs.Configuration;
using VmClusterConfiguration = EvveVex.SmartDeployment.Templates.Cluster.BaseOs.VM.Configuration;
using ShareClusterConfiguration = EvveVex.SmartDeployment.Templates.Cluster.BaseOs.Share.Configuration;

namespace EvveVex.SmartDeployment.Tests.ClusterStorage
{
    /// <summary>
    /// The templates that make two bare machines EvveVex servers of one server group and nodes of
    /// a new cluster, then put storage on it, run from MainTemplateDepot. The first server is this
    /// machine under its own name and the second this machine as localhost: the templates look
    /// both names up to tell them apart, which stays on this machine only when its name is in the
    /// hosts file.
    /// </summary>
    [Collection(EstateCollection.Name)]
    public class ClusterTemplateTests
    {
        private const string Password = "Dcs-Admin1";

        /// <summary>
        /// Version written into the stub server installer that both servers are given.
        /// </summary>
        private static readonly Version Build = new Version(15, 0, 900, 0);

        /// <summary>
        /// Fails, with the reason, unless this machine's name resolves to a loopback address through
        /// the hosts file (not on Windows), so that the templates' look-up of it stays on this machine.
        /// </summary>
        internal static void AssertNamesStayLocal() => Assert.True(
            !OperatingSystem.IsWindows() && File.Exists("/etc/hosts")
            && File.ReadAllLines("/etc/hosts").Select(line => line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Any(fields => fields.Length > 1 && fields[0].StartsWith("127.") && fields.Skip(1).Contains(Environment.MachineName, StringComparer.OrdinalIgnoreCase)),
            "This machine's name " + Environment.MachineName + " is on no 127.x line of /etc/hosts (or this is Windows): its look-up would leave this machine.");

        /// <summary>
        /// Resets the stub estate and adds this machine's name first and localhost second, matching
        /// Server1 and Server2 in Start. Each machine gets the domain, trust of the current user, a
        /// 100 GiB GPT boot disk, a 500 GiB SAS pool disk and three DHCP adapters.
        /// </summary>
        private static EstateMachine[] NewEstate()
        {
            var estate = Estate.Reset();
            var machines = new[] { estate.AddMachine(Environment.MachineName, null), estate.AddMachine("localhost", null) };
            // number runs across both machines, so adapter device ids and MAC endings are unique
            // in the estate: 1 to 3 on the first machine, 4 to 6 on the second.
            var number = 0;
            foreach (var machine in machines)
            {
                machine.Domain = ClusterStorageRun.Domain;
                machine.TrustsCurrentUser = true;
                // The boot disk holds one NTFS C: partition filling its 100 GiB, with 60 GiB free.
                var system = new EstateDisk { Number = 0, IsBoot = true, Size = 100L << 30, PartitionStyle = EstatePartitionStyle.Gpt, UniqueId = Guid.NewGuid().ToString("N") };
                system.Partitions.Add(new EstatePartition { Number = 1, DriveLetter = 'C', Size = 100L << 30, FreeSpace = 60L << 30, FileSystem = "NTFS" });
                machine.Disks.Add(system);
                // The serial number takes number before that machine's adapters raise it, giving
                // pool0 on the first machine and pool3 on the second.
                machine.Disks.Add(new EstateDisk { Number = 1, Size = 500L << 30, UniqueId = Guid.NewGuid().ToString("N"), SerialNumber = "pool" + number, BusType = "SAS" });
                for (var i = 1; i <= 3; i++)
                {
                    number++;
                    // The MAC ends in number as two hex digits, so the sixth adapter ends in 06.
                    machine.NetworkAdapters.Add(new EstateNetworkAdapter
                    {
                        Name = "Ethernet " + i,
                        DeviceId = number.ToString(),
                        MacAddress = $"00-15-5D-00-01-{number:X2}",
                        DhcpEnabled = true
                    });
                }
            }
            return machines;
        }

        /// <summary>
        /// Applies the settings every base-OS run shares, including the cluster name cluster1 that
        /// RunCluster checks afterwards.
        /// </summary>
        private static ClusterStorageRun Start(Type templateType, string installer)
        {
            var run = ClusterStorageRun.Start(new MainTemplateDepot(), templateType);
            var configuration = (BaseOsConfiguration)run.Template.Configuration;
            configuration.Server1.Host = Environment.MachineName;
            configuration.Server2.Host = "localhost";
            // Both servers get the one installer path, as both are this machine.
            configuration.SSVPath[0] = configuration.SSVPath[1] = installer;
            configuration.DcsAdminPassword = Password;
            configuration.EulaAccepted = true;
            configuration.ProductType = "Standard";
            configuration.ClusterName = "cluster1";
            // The domain-admin prerequisite actions of both servers go into Ignorable.
            run.Ignorable.Add("ServerOne^Prerequisites^Software^DomainAdmin");
            run.Ignorable.Add("ServerTwo^Prerequisites^Software^DomainAdmin");
            return run;
        }

        /// <summary>
        /// configure receives the configuration after Start's common settings, so each test casts
        /// it further to its template's type. check runs only once the shared cluster assertions
        /// pass.
        /// </summary>
        private static void RunCluster(Type templateType, Action<BaseOsConfiguration> configure, Action<EstateMachine[]> check)
        {
            // Both preconditions are asserted before the estate is reset and the installer
            // written, so an unsuitable host fails with a reason and leaves nothing behind.
            AssertNamesStayLocal();
            ClusterStorageRun.AssertScaleoutFileServerAnswers();
            var machines = NewEstate();
            var installer = ClusterStorageRun.WriteServerInstaller(Build);
            try
            {
                using (var run = Start(templateType, installer))
                {
                    configure((BaseOsConfiguration)run.Template.Configuration);
                    run.RunTo("Done");
                    // Failures supplies the message shown when the template does not complete.
                    Assert.True(run.Engine.TemplateCompleted, run.Failures());
                    Assert.Empty(run.Unbound());
                }
            }
            finally
            {
                File.Delete(installer);
            }

            var group = machines[0].EvveVex.Server.Group;
            // Same compares references: both machines must point to one group object and one
            // cluster object, not to equal copies.
            Assert.Same(group, machines[1].EvveVex.Server.Group);
            var cluster = machines[0].Cluster;
            Assert.Equal("cluster1", cluster.Name);
            Assert.Same(cluster, machines[1].Cluster);
            // The witness disk id must resolve through FindDisk to a disk carrying that same id.
            Assert.Equal(cluster.FindDisk(cluster.WitnessDiskId)?.Id, cluster.WitnessDiskId);
            Assert.Contains(group.VirtualDisks, d => d.Name == "Witness");
            check(machines);
        }

        [Fact]
        public void BaseOsShareMakesTheClusterAndItsSmbShare()
        {
            // Only the scale-out SMB share is selected.
            RunCluster(typeof(BaseOsShareTemplate), configuration =>
            {
                var shares = ((ShareClusterConfiguration)configuration).TwoSharesConfiguration;
                shares.ScaleoutShareSelected = true;
                shares.ShareSelected = false;
                shares.ScaleoutShareConfiguration.StorageDiskName = "SmbData";
                shares.ScaleoutShareConfiguration.StorageDiskSize = "10";
                shares.ScaleoutShareConfiguration.ScaleoutFileServerName = ClusterStorageRun.ScaleoutFileServer;
            }, machines =>
            {
                Assert.Contains(machines[0].Cluster.Groups, g => g.Type == ClusterGroupType.ScaleOutFileServer);
                Assert.Contains(machines[0].Shares, s => s.Name == "SmbData");
                Assert.Contains(machines[0].Cluster.Disks, d => d.IsSharedVolume);
            });
        }

        [Fact]
        public void BaseOsVmMakesTheClusterWithHypervAndAVirtualMachine()
        {
            // This variant must also add Hyper-V to every machine, which the check asserts with
            // Assert.All.
            RunCluster(typeof(BaseOsVMTemplate), configuration =>
            {
                var vm = ((VmClusterConfiguration)configuration).VMConfiguration;
                vm.StorageDiskName = "vm1";
                vm.StorageDiskSize = "40";
                vm.ScaleoutFileServerName = ClusterStorageRun.ScaleoutFileServer;
            }, machines =>
            {
                Assert.All(machines, m => Assert.Contains("Hyper-V", m.Features));
                Assert.Contains(machines[0].VirtualMachines, v => v.Name == "vm1");
                Assert.Contains(machines[0].Cluster.Groups, g => g.Name == "vm1" && g.Type == ClusterGroupType.VirtualMachine);
            });
        }

        [Fact]
        public void VdiMakesTheClusterWithHypervAndItsConfigurationVolume()
        {
            // Only the configuration volume is set; it must come out as a shared volume named
            // after its StorageDiskName.
            RunCluster(typeof(VdiTemplate), configuration =>
            {
                var volume = ((VdiConfiguration)configuration).ConfigVolumeConfiguration;
                volume.StorageDiskName = "VdiConfig";
                volume.StorageDiskSize = "5";
            }, machines =>
            {
                Assert.All(machines, m => Assert.Contains("Hyper-V", m.Features));
                Assert.Contains(machines[0].Cluster.Disks, d => d.IsSharedVolume && d.Name == "VdiConfig");
            });
        }
    }
}
