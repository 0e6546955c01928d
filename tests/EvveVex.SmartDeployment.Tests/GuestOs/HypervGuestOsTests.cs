using System;
using System.IO;
using System.Linq;
using System.Net;
using EvveVex.SmartDeployment.Common;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Stubs.Estate;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.GuestOs;
using Xunit;
using Xunit.Abstractions;

namespace EvveVex.SmartDeployment.Tests.GuestOs
{
    [Collection("Estate")]
    public class HypervGuestOsTests : IDisposable
    {
        private readonly HypervEstate _estate = new HypervEstate();
        private readonly ITestOutputHelper _output;

        public HypervGuestOsTests(ITestOutputHelper output)
        {
            _output = output;
        }

        public void Dispose() => _estate.Dispose();

        private static System.Security.SecureString Secure(string text) => new NetworkCredential(string.Empty, text).SecurePassword;

        private void Prepare<T>(HypervGuestOsConfiguration<T> configuration) where T : HypervGuestOsConfiguration<T>, new()
        {
            configuration.DataSourceType = HypervGuestOsConfigurationDataSourceType.Cluster;
            configuration.ClusterConnection = new StorableConnectionData { Host = "localhost", Credential = HypervEstate.HostCredential };
            configuration.Prefix = "EVX";
            configuration.CpuCount = 4;
            configuration.RamSizeMb = 8192;
            configuration.DiskMaxSizeBytes = 80UL << 30;
            configuration.TimeZoneId = "UTC";
            configuration.LanguagePackTag = "en-US";
            configuration.AdministratorName = "Administrator";
            configuration.AdministratorPassword = Secure("Guest-Pa55");
            configuration.DcsAdminPassword = Secure("Dcs-Pa55");
            configuration.SysprepIsoPath = _estate.SysprepIso;
            configuration.SysprepImageName = "Windows Server 2025 Datacenter";
            configuration.SmpInstallerPath = _estate.SmpPackage;
            configuration.AutoCreatePool = true;
            configuration.LogFolder = Path.GetTempPath();
            configuration.MirrorBandwidthWeight = 40;
            configuration.TargetBandwidthWeight = 30;
        }

        [NeedsFragmentsFact]
        public void DeploysTheServersOfATwoHostCluster()
        {
            _estate.AddHost("localhost");
            _estate.AddHost("127.0.0.1");
            Estate.Current.AddCluster("hvcluster", string.Empty, "localhost", "127.0.0.1");
            var template = _estate.Open<LoopbackHypervDeploymentTemplate>();
            var configuration = template.Configuration;
            Prepare(configuration);
            configuration.CreateVirtualDisk = true;
            configuration.FormatVirtualDisk = true;
            configuration.VirtualDiskName = "Shared";
            configuration.VirtualDiskSize = "100";

            Assert.True(_estate.RunStep("QueryData"), _estate.Failures());
            Assert.Equal(new[] { "localhost", "127.0.0.1" }, configuration.Hypervisors.Select(h => h.Id));
            UseCustomAddresses(configuration);

            Assert.True(_estate.RunStep("LoadXmlConfiguration"), _estate.Failures());
            Assert.True(_estate.RunStep("BuildWorkflow"), _estate.Failures());
            Assert.True(_estate.RunStep("Deploy"), _estate.Failures());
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
                Assert.Single(host.Hyperv.Switches.SelectMany(s => s.Ports), p => p.Kind == EstateSwitchPortKind.Host);
                Assert.Equal(2, vm.ScsiControllers.SelectMany(c => c.Drives).Count(d => d.PassthroughDisk != null));
                Assert.DoesNotContain(vm.ScsiControllers.SelectMany(c => c.Drives), d => d.IsDvd);
                var guest = Estate.Current.Find(vm.GuestName);
                Assert.True(guest.IsReachable);
                Assert.NotNull(guest.EvveVex.Server);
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

        /// <summary>
        /// Puts every network on static loopback addresses: the management network of the
        /// virtual machines on 127.50.0.x, the others in the ranges of the default configuration,
        /// each port of a virtual machine on a custom address.
        /// </summary>
        private static void UseCustomAddresses<T>(HypervGuestOsConfiguration<T> configuration) where T : HypervGuestOsConfiguration<T>, new()
        {
            var management = configuration.Networks.Single(n => n.NetworkType == NetworkType.Management);
            management.UseDhcp = false;
            management.Network = IPAddress.Parse("127.50.0.0");
            management.Cidr = 24;
            configuration.CustomPorts = configuration.Networks.SelectMany(n => configuration.Hypervisors.Select((h, i) =>
            {
                var address = n.Network.GetAddressBytes();
                address[3] = (byte)(101 + i);
                return new CustomPortConfiguration { HypervisorId = h.Id, NetworkName = n.Name, GroupIndex = 0, IpAddress = new IPAddress(address) };
            })).ToArray();
        }
    }
}
