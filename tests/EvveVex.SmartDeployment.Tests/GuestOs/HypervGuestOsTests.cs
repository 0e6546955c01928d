/*
 * Drives the Hyper-V guest OS templates against a stubbed estate of loopback hosts. Each test
 * steps a template through its named steps with RunStep and then checks the machines, switches,
 * iSCSI sessions and server group that the stub records. Prepare fills the settings the
 * deployments share before QueryData runs, and UseCustomAddresses runs after it because it reads
 * the hypervisors and networks that step fills. Other tests check three more things: that
 * templates load their metas with every operation bound, that the Vim template walks from Welcome
 * to Finish, and that an oversized machine fails BuildWorkflow before anything is made.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Model.Depot;
using EvveVex.SmartDeployment.Stubs.Estate;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.GuestOs;
using EvveVex.SmartDeployment.Templates.Test;
using Xunit;

namespace EvveVex.SmartDeployment.Tests.GuestOs
{
    /// <summary>
    /// xUnit runs the tests of one collection one at a time, which these need because they all
    /// reach the estate through Estate.Current.
    /// </summary>
    [Collection("Estate")]
    public class HypervGuestOsTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own estate, which
        /// Dispose releases after the test.
        /// </summary>
        private readonly HypervEstate _estate = new HypervEstate();

        public void Dispose() => _estate.Dispose();

        /// <summary>
        /// NetworkCredential turns the plain text into a SecureString; its user name is left empty
        /// because only the password is read.
        /// </summary>
        private static System.Security.SecureString Secure(string text) => new NetworkCredential(string.Empty, text).SecurePassword;

        /// <summary>
        /// The generic constraint lets one method fill both deployment and scalability
        /// configurations. Data is read from a cluster reached at localhost with the estate's host
        /// credential.
        /// </summary>
        internal static void Prepare<T>(HypervGuestOsConfiguration<T> configuration, HypervEstate estate) where T : HypervGuestOsConfiguration<T>, new()
        {
            configuration.DataSourceType = HypervGuestOsConfigurationDataSourceType.Cluster;
            configuration.ClusterConnection = new StorableConnectionData { Host = "localhost", Credential = HypervEstate.HostCredential };
            configuration.Prefix = "EVX";
            configuration.CpuCount = 4;
            configuration.RamSizeMb = 8192;
            // 80UL << 30 is 80 GiB, or 85,899,345,920 bytes; the UL suffix keeps the shift in 64
            // bits.
            configuration.DiskMaxSizeBytes = 80UL << 30;
            configuration.TimeZoneId = "UTC";
            configuration.LanguagePackTag = "en-US";
            configuration.AdministratorName = "Administrator";
            configuration.AdministratorPassword = Secure("Guest-Pa55");
            configuration.DcsAdminPassword = Secure("Dcs-Pa55");
            // The ISO and installer paths point at files the estate provides.
            configuration.SysprepIsoPath = estate.SysprepIso;
            configuration.SysprepImageName = "Windows Server 2025 Datacenter";
            configuration.SmpInstallerPath = estate.SmpPackage;
            configuration.AutoCreatePool = true;
            configuration.LogFolder = Path.GetTempPath();
            configuration.MirrorBandwidthWeight = 40;
            configuration.TargetBandwidthWeight = 30;
        }

        [Fact]
        public void DeploysTheServersOfATwoHostCluster()
        {
            _estate.AddHost("localhost");
            _estate.AddHost("127.0.0.1");
            // Both hosts join one cluster, so QueryData finds two hypervisors.
            Estate.Current.AddCluster("hvcluster", string.Empty, "localhost", "127.0.0.1");
            var template = _estate.Open<LoopbackHypervDeploymentTemplate>();
            var configuration = template.Configuration;
            Prepare(configuration, _estate);
            // Asks for one shared virtual disk named Shared, which the checks at the end find in
            // the group.
            configuration.CreateVirtualDisk = true;
            configuration.FormatVirtualDisk = true;
            configuration.VirtualDiskName = "Shared";
            configuration.VirtualDiskSize = "100";

            Assert.True(_estate.RunStep("QueryData"), _estate.Failures());
            // The hypervisors come back in the order in which the cluster's nodes were given.
            Assert.Equal(new[] { "localhost", "127.0.0.1" }, configuration.Hypervisors.Select(h => h.Id));
            // This must follow QueryData, which fills the Hypervisors and Networks it reads.
            UseCustomAddresses(configuration);

            Assert.True(_estate.RunStep("LoadXmlConfiguration"), _estate.Failures());
            Assert.True(_estate.RunStep("BuildWorkflow"), _estate.Failures());
            // Checked right after BuildWorkflow, once the plan's operations exist.
            AssertEveryOperationIsBound(template);
            Assert.True(_estate.RunStep("Deploy"), _estate.Failures());
            // The steps must run in this order; each returns false on failure, and Failures
            // supplies the message.
            Assert.True(_estate.RunStep("ConfigureHvsan"), _estate.Failures());

            // Each host has two new switches (management; target and mirror), a running machine
            // of three ports on them, its own port on the target network and its disks passed
            // through; each machine installed an EvveVex server of the one group.
            var group = (EstateServerGroup)null;
            foreach (var hostName in new[] { "localhost", "127.0.0.1" })
            {
                var host = Estate.Current.Find(hostName);
                Assert.Equal(2, host.Hyperv.Switches.Count);
                var vm = Assert.Single(host.VirtualMachines);
                Assert.Equal(EstateVirtualMachineState.Running, vm.State);
                Assert.Equal(3, vm.EthernetPorts.Count);
                // Across both switches, exactly one port is of the Host kind.
                Assert.Single(host.Hyperv.Switches.SelectMany(s => s.Ports), p => p.Kind == EstateSwitchPortKind.Host);
                // Two SCSI drives carry pass-through disks, and none is a DVD drive.
                Assert.Equal(2, vm.ScsiControllers.SelectMany(c => c.Drives).Count(d => d.PassthroughDisk != null));
                Assert.DoesNotContain(vm.ScsiControllers.SelectMany(c => c.Drives), d => d.IsDvd);
                var guest = Estate.Current.Find(vm.GuestName);
                Assert.True(guest.IsReachable);
                Assert.NotNull(guest.EvveVex.Server);
                // The first pass of the loop takes the group; the second must find the very same
                // object, so both servers are in one group.
                group = group ?? guest.EvveVex.Server.Group;
                Assert.Same(group, guest.EvveVex.Server.Group);
                Assert.NotEmpty(guest.EvveVex.Server.Pools);
                Assert.NotEmpty(host.IscsiSessions);
            }
            Assert.Equal(2, group.Servers.Count);
            Assert.Equal(2, group.Clients.Count);
            var disk = Assert.Single(group.VirtualDisks);
            Assert.Equal("Shared", disk.Name);
            Assert.Equal(2, disk.ServerIds.Count);
            Assert.Equal(2, disk.ServedTo.Count);
        }

        [Fact]
        public void AddsANodeToADeployment()
        {
            _estate.AddHost("localhost");
            var newNode = _estate.AddHost("127.0.0.1");
            var cluster = Estate.Current.AddCluster("hvcluster", string.Empty, "localhost");
            var deployment = _estate.Open<LoopbackHypervDeploymentTemplate>().Configuration;
            Prepare(deployment, _estate);
            Assert.True(_estate.RunStep("QueryData"), _estate.Failures());
            UseCustomAddresses(deployment);
            foreach (var step in new[] { "LoadXmlConfiguration", "BuildWorkflow", "Deploy", "ConfigureHvsan" })
                Assert.True(_estate.RunStep(step), _estate.Failures());
            var firstGuest = Estate.Current.Find(Estate.Current.Find("localhost").VirtualMachines.Single().GuestName);
            var group = firstGuest.EvveVex.Server.Group;
            // Counted before the second deployment, so the last check can show that the existing
            // node gained sessions.
            var sessionsBefore = Estate.Current.Find("localhost").IscsiSessions.Count;

            // The second host joins the cluster; the scalability template adds its server.
            cluster.Nodes.Add(newNode.Name);
            // Membership is set on both sides, in the cluster's node list and in the host's
            // Cluster.
            newNode.Cluster = cluster;
            var template = _estate.Open<LoopbackHypervScalabilityTemplate>();
            var configuration = template.Configuration;
            Prepare(configuration, _estate);
            configuration.InitialConnection = new StorableConnectionData { Host = "127.50.0.101", Credential = new NetworkCredential(@".\DcsAdmin", "Dcs-Pa55") };
            configuration.HostCredential = HypervEstate.HostCredential;
            Assert.True(_estate.RunStep("Discover"), _estate.Failures());
            Assert.True(_estate.RunStep("QueryData"), _estate.Failures());
            // Discover and QueryData yield only the node not yet deployed.
            Assert.Equal(new[] { "127.0.0.1" }, configuration.Hypervisors.Select(h => h.Id));
            // Starting at 102 gives the new machine addresses ending in .102, apart from the .101
            // addresses the first deployment holds.
            UseCustomAddresses(configuration, 102);
            foreach (var step in new[] { "LoadXmlConfiguration", "BuildWorkflow", "Deploy", "ConfigureHvsan" })
                Assert.True(_estate.RunStep(step), _estate.Failures());
            AssertEveryOperationIsBound(template);

            var vm = Assert.Single(newNode.VirtualMachines);
            var guest = Estate.Current.Find(vm.GuestName);
            Assert.Same(group, guest.EvveVex.Server.Group);
            Assert.Equal(2, group.Servers.Count);
            Assert.Equal(2, group.Clients.Count);
            Assert.NotEmpty(guest.EvveVex.Server.Pools);
            Assert.NotEmpty(newNode.IscsiSessions);
            // The existing node logs in to the new server's targets too.
            Assert.True(Estate.Current.Find("localhost").IscsiSessions.Count > sessionsBefore);
        }

        /// <summary>
        /// Every operation of the template has a method bound to it (a key that the code binds and
        /// the meta lacks would have thrown while the template loaded).
        /// </summary>
        private static void AssertEveryOperationIsBound(TemplateBase template)
        {
            // An action counts as unbound when its data is an OperationAction with no Method; the
            // name keys of such actions are gathered for the failure message.
            var unbound = template.Actions.AllNodes.Where(a => a.Data is OperationAction op && op.Method == null).Select(a => a.NameKey).ToList();
            Assert.True(unbound.Count == 0, "Unbound actions: " + string.Join(", ", unbound));
        }

        [Fact]
        public void TheGuestOsTemplatesLoadTheirMetasAndBindEveryAction()
        {
            // Each template of the guest OS test depot is created from its metadata and must have
            // at least one step besides the root.
            foreach (var metadata in new GuestOsTestDepot().Templates)
            {
                var template = metadata.CreateTemplate();
                Assert.NotEmpty(template.Steps.AllNodes.Where(s => !s.IsRoot));
                AssertEveryOperationIsBound(template);
            }

            // The library's test templates load the same metas and bind what they bind.
            foreach (var type in new[] { typeof(HypervGuestOsDeploymentTestTemplate), typeof(HypervGuestOsScalabilityTestTemplate), typeof(VimGuestOsTestTemplate) })
            {
                // These types are created from a bare TemplateMetadata holding only the type, and
                // only their steps are checked.
                var template = new TemplateMetadata { Type = type }.CreateTemplate();
                Assert.NotEmpty(template.Steps.AllNodes.Where(s => !s.IsRoot));
            }
        }

        [Fact]
        public void TheVimGuestOsTemplateRunsItsStepsThroughTheEngine()
        {
            var template = _estate.Open<VimGuestOsTemplate>();
            // The Vim template has just Welcome and Finish and no actions, so Next moves straight
            // from one to the other.
            Assert.Equal(new[] { "Welcome", "Finish" }, template.Steps.AllNodes.Where(s => !s.IsRoot).Select(s => s.NameKey));
            Assert.Empty(template.Actions.AllNodes.Where(a => !a.IsRoot));
            Assert.Equal("Welcome", _estate.Engine.StepDriver.SelectedStep.NameKey);
            _estate.Engine.StepDriver.Next();
            Assert.Equal("Finish", _estate.Engine.StepDriver.SelectedStep.NameKey);
        }

        [Fact]
        public void AVirtualMachineTooBigForItsHostsIsCaughtBeforeAnythingIsMade()
        {
            _estate.AddHost("localhost");
            _estate.AddHost("127.0.0.1");
            Estate.Current.AddCluster("hvcluster", string.Empty, "localhost", "127.0.0.1");
            var template = _estate.Open<LoopbackHypervDeploymentTemplate>();
            Prepare(template.Configuration, _estate);
            Assert.True(_estate.RunStep("QueryData"), _estate.Failures());
            UseCustomAddresses(template.Configuration);
            Assert.True(_estate.RunStep("LoadXmlConfiguration"), _estate.Failures());

            // 40 processors are more than twice the 16 of a host.
            template.Configuration.CpuCount = 40;
            // The false result, with the driver still on BuildWorkflow, shows that the step
            // stopped there.
            Assert.False(_estate.RunStep("BuildWorkflow"));
            Assert.Equal("BuildWorkflow", _estate.Engine.StepDriver.SelectedStep.NameKey);
            // The failing check is the host CPU validation, and its details name a host.
            var check = (OperationAction)template.Actions["BuildWorkflow^ValidateHostCpuCount"].Data;
            Assert.True(check.IsBad);
            Assert.Contains("localhost", check.Details.Text);
            // No tasks, no hypervisor nodes under Deploy and no virtual machine on any machine
            // show that nothing was planned or made.
            Assert.Null(template.Configuration.Tasks);
            Assert.Empty(template.Actions["Deploy^Hypervisors"].Children);
            Assert.All(Estate.Current.Machines, m => Assert.Empty(m.VirtualMachines));

            // Fixed, the plan is built.
            template.Configuration.CpuCount = 4;
            Assert.True(_estate.RunStep("BuildWorkflow"), _estate.Failures());
            // Once rebuilt, Deploy^Hypervisors holds one child per hypervisor, two here.
            Assert.Equal(2, template.Actions["Deploy^Hypervisors"].Children.Count);
            AssertEveryOperationIsBound(template);
        }

        /// <summary>
        /// Puts every network on static loopback addresses: the management network of the
        /// virtual machines on 127.50.0.x, the others in the ranges of the default configuration,
        /// each port of a virtual machine on a custom address.
        /// </summary>
        private static void UseCustomAddresses<T>(HypervGuestOsConfiguration<T> configuration, int firstHost = 101) where T : HypervGuestOsConfiguration<T>, new()
        {
            // Exactly one network must be of the Management type, or Single throws.
            var management = configuration.Networks.Single(n => n.NetworkType == NetworkType.Management);
            management.UseDhcp = false;
            management.Network = IPAddress.Parse("127.50.0.0");
            management.Cidr = 24;
            management.DefaultGateway = IPAddress.Parse("127.50.0.1");
            // Makes one port for every pair of network and hypervisor: with n networks and h
            // hypervisors that is n × h ports, all in group 0.
            configuration.CustomPorts = configuration.Networks.SelectMany(n => configuration.Hypervisors.Select((h, i) =>
            {
                var address = n.Network.GetAddressBytes();
                address[3] = (byte)(firstHost + i);
                return new CustomPortConfiguration { HypervisorId = h.Id, NetworkName = n.Name, GroupIndex = 0, IpAddress = new IPAddress(address) };
            })).ToArray();
        }
    }
}
