/*
 * Checks that each cluster node template turns this machine, which starts with no server, features
 * or cluster, into a node of the existing server's group and cluster. NewEstate builds the
 * starting estate, and RunNode drives one template to its Done step through ClusterStorageRun.
 * RunNode then asserts the outcome that both templates share and passes this machine to a per-test
 * check for the features that differ between them.
 */
using System;
using System.IO;
using System.Linq;
using EvveVex.Executive.Scsi;
using EvveVex.SmartDeployment.Actions;
using EvveVex.SmartDeployment.Stubs.Estate;
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs.Share;
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs.VM;
using EvveVex.SmartDeployment.Templates.Depot;
using Xunit;
using BaseOsConfiguration = EvveVex.SmartDeployment.Templates.BaseOs.Configuration;

namespace EvveVex.SmartDeployment.Tests.ClusterStorage
{
    /// <summary>
    /// The templates that make this machine an EvveVex server and a node of the cluster that an
    /// existing EvveVex server is a node of, run from MainTemplateDepot.
    /// </summary>
    [Collection(EstateCollection.Name)]
    public class ClusterNodeTemplateTests
    {
        /// <summary>
        /// The same password goes to the existing group's user and to the configuration's
        /// DcsAdminPassword.
        /// </summary>
        private const string Password = "Dcs-Admin1";

        /// <summary>
        /// The existing server is installed at this build, and the installer handed to the template
        /// carries it too, so the new server must end up at the same build.
        /// </summary>
        private static readonly Version Build = new Version(15, 0, 900, 0);

        /// <summary>
        /// This machine, bare, beside an EvveVex server that is the only node of its cluster.
        /// </summary>
        private static EstateMachine NewEstate()
        {
            var estate = Estate.Reset();
            var local = estate.AddMachine(Environment.MachineName, null);
            var existing = estate.AddMachine(ClusterStorageRun.SecondNode, null);
            // Counts across both machines, so the six adapters get distinct ids and MACs: this
            // machine 1 to 3 (…-01 to …-03), the existing one 4 to 6.
            var number = 0;
            foreach (var machine in new[] { local, existing })
            {
                machine.Domain = ClusterStorageRun.Domain;
                machine.TrustsCurrentUser = true;
                // 100L << 30 is 100 GiB; the C partition has 60 GiB free.
                var system = new EstateDisk { Number = 0, IsBoot = true, Size = 100L << 30, PartitionStyle = EstatePartitionStyle.Gpt, UniqueId = Guid.NewGuid().ToString("N") };
                system.Partitions.Add(new EstatePartition { Number = 1, DriveLetter = 'C', Size = 100L << 30, FreeSpace = 60L << 30, FileSystem = "NTFS" });
                machine.Disks.Add(system);
                // A 500 GiB SAS disk whose serial number includes the host name, so it differs
                // between the two machines.
                machine.Disks.Add(new EstateDisk { Number = 1, Size = 500L << 30, UniqueId = Guid.NewGuid().ToString("N"), SerialNumber = "pool" + machine.HostName, BusType = "SAS" });
                for (var i = 1; i <= 3; i++)
                {
                    number++;
                    machine.NetworkAdapters.Add(new EstateNetworkAdapter
                    {
                        Name = "Ethernet " + i,
                        DeviceId = number.ToString(),
                        MacAddress = $"00-15-5D-00-00-{number:X2}",
                        DhcpEnabled = true
                    });
                }
            }
            // Only the existing machine gets features; this machine starts without any, so
            // anything it has afterwards came from the run.
            existing.Features.Add("Failover-Clustering");
            existing.Features.Add("Multipath-IO");
            var server = EstateServerGroup.Install(existing, Build, "Standard");
            server.Group.Users.Add(new EstateServerUser("DcsAdmin", Password));
            server.Pools.Add(new EstatePool { Name = "Disk pool 1", Capacity = 1L << 40 });
            // The existing server serves over its first port and mirrors over the others.
            var roles = ExecutiveRules.ReadPorts(server).Select((port, index) => port.Role = index == 0 ? PortRole.Frontend : PortRole.Mirror).ToList();
            // The cluster's only node is the existing machine, so the HasNode check after the run
            // shows the join.
            var cluster = estate.AddCluster("cluster1", ClusterStorageRun.Domain, existing.Name);
            cluster.Groups.Add(new EstateClusterGroup { Name = "Cluster Group", Type = ClusterGroupType.Cluster, OwnerNode = existing.Name });
            cluster.Groups.Add(new EstateClusterGroup { Name = "Available Storage", Type = ClusterGroupType.AvailableStorage, OwnerNode = existing.Name });
            return local;
        }

        private static void RunNode(Type templateType, Action<EstateMachine> check)
        {
            var local = NewEstate();
            // Written before the try so that the finally block can delete it even when the run or
            // an assertion fails.
            var installer = ClusterStorageRun.WriteServerInstaller(Build);
            try
            {
                using (var run = ClusterStorageRun.Start(new MainTemplateDepot(), templateType))
                {
                    var configuration = (BaseOsConfiguration)run.Template.Configuration;
                    // A fully qualified name: node2.evvevex.test.
                    configuration.Server2.Host = ClusterStorageRun.SecondNode + "." + ClusterStorageRun.Domain;
                    configuration.SSVPath[0] = installer;
                    configuration.DcsAdminPassword = Password;
                    configuration.EulaAccepted = true;
                    configuration.ProductType = "Standard";
                    // When this check fails, RunTo ignores it and runs the step again, as a user
                    // may.
                    run.Ignorable.Add("ServerOne^Prerequisites^Software^DomainAdmin");

                    run.RunTo("Done");
                    Assert.True(run.Engine.TemplateCompleted, run.Failures());
                    Assert.Empty(run.Unbound());
                    Assert.Equal("cluster1", ((BaseOsConfiguration)run.Template.Configuration).ClusterName);
                    // At least one step asked for a restart, which RunSelectedStep simulates by
                    // storing and reloading the engine.
                    Assert.True(run.Reboots > 0);
                }
            }
            finally
            {
                File.Delete(installer);
            }

            // These checks read the estate after the run is disposed; the estate persists until
            // the next reset.
            Assert.Equal(Build, local.EvveVex.Server.ProductBuild);
            var group = Estate.Current.Find(ClusterStorageRun.SecondNode).EvveVex.Server.Group;
            // Same instance: this machine joined the existing group rather than a new group of its
            // own.
            Assert.Same(group, local.EvveVex.Server.Group);
            Assert.True(local.Cluster.HasNode(local.Name));
            Assert.Equal("cluster1", local.Cluster.Name);
            check(local);
        }

        [Fact]
        public void BaseOsShareNodeJoinsThisMachineToTheServerGroupAndTheCluster()
        {
            // The share node adds the NFS service feature but not Hyper-V.
            RunNode(typeof(BaseOsShareNodeTemplate), local =>
            {
                Assert.Contains("FS-NFS-Service", local.Features);
                Assert.DoesNotContain("Hyper-V", local.Features);
            });
        }

        [Fact]
        public void BaseOsVmNodeAddsHypervToTheNewNode()
        {
            // Only Hyper-V is checked here, beyond the checks every node gets.
            RunNode(typeof(BaseOsVmNodeTemplate), local => Assert.Contains("Hyper-V", local.Features));
        }
    }
}
