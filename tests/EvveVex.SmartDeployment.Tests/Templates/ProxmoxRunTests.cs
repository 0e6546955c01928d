using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using EvveVex.Integrations.Common.Core;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.ProxmoxGuestOs_Common;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Workflow.Drivers;
using EvveVex.SmartDeployment.Stubs.Estate;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.ProxmoxGuestOS;
using Xunit;

namespace EvveVex.SmartDeployment.Tests.Templates
{
    /// <summary>
    /// The Proxmox guest OS deployment on a Proxmox cluster of two nodes of the estate. The nodes
    /// are this machine as "localhost" and under its own name, the names the template's own name
    /// lookup of each node finds without asking a name server when the hosts file holds them. No
    /// XML configuration file is given: the deployment schema that the template names is not a
    /// schema, and without a file the file steps are skipped.
    /// </summary>
    [Collection(TemplateRun.Collection)]
    public class ProxmoxRunTests : IDisposable
    {
        private static readonly NetworkCredential Root = new NetworkCredential("root", "Pve-Passw0rd");

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "pve-" + Guid.NewGuid().ToString("N"));

        private readonly EstateMachine[] _nodes;

        public ProxmoxRunTests()
        {
            Estate.Reset();
            // The installation image holds Windows with the EvveVex server.
            Estate.Current.GuestImageSetup = guest => EstateServerGroup.Install(guest, new Version(15, 0, 1600, 0), "Standard");
            Directory.CreateDirectory(_folder);
            var cluster = new EstateProxmoxCluster { Name = "pvx" };
            _nodes = new[] { "localhost", Environment.MachineName }.Select((name, n) =>
            {
                var node = Estate.Current.AddMachine(name, Root);
                node.MemoryBytes = 64L << 30;
                node.CpuCount = 16;
                node.Disks.Add(new EstateDisk { Number = 0, Size = 500L << 30, IsBoot = true, SerialNumber = $"PVE{n}-BOOT" });
                for (var i = 1; i <= 3; i++)
                    node.Disks.Add(new EstateDisk { Number = i, Size = 400L << 30, SerialNumber = $"PVE{n}-DATA-{i}" });
                var proxmox = EstateProxmoxNode.Of(node);
                proxmox.Cluster = cluster;
                cluster.Nodes.Add(name);
                // The node's own address is on its first port; the template makes a bridge of each
                // free port (it would try to make the node's existing bridges again as well).
                proxmox.Interfaces.Add(new EstateProxmoxInterface
                {
                    Name = "eth0", Type = "eth", Active = true, Address = IPAddress.Parse($"127.0.10.{2 + n}"), PrefixLength = 24, Gateway = IPAddress.Parse("127.0.10.1")
                });
                foreach (var port in new[] { "eth1", "eth2", "eth3" })
                    proxmox.Interfaces.Add(new EstateProxmoxInterface { Name = port, Type = "eth", Active = true });
                proxmox.Packages["open-iscsi"] = "2.1.8";
                proxmox.Packages["multipath-tools"] = "0.9.4";
                proxmox.Storages.Add(new EstateProxmoxStorage { Name = "local", Path = "/var/lib/vz", Total = 200L << 30, Content = { "iso", "vztmpl", "backup" } });
                proxmox.Storages.Add(new EstateProxmoxStorage { Name = "local-lvm", Type = "lvmthin", Total = 300L << 30, Content = { "images", "rootdir" } });
                return node;
            }).ToArray();
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
            Estate.Reset();
        }

        /// <summary>
        /// The deployment template with the addresses of the ports as the test gives them: every
        /// loopback address answers a ping here, so the template's probe for free addresses would
        /// find none.
        /// </summary>
        public class LoopbackProxmoxDeploymentTemplate : ProxmoxGuestOsDeploymentTemplate
        {
            protected override OperationActionResult BuildNetworkConfigurationMethod(OperationAction parent, ActionResultArguments e)
            {
                var ports = new List<VirtualPortConfiguration>();
                foreach (var network in Configuration.Networks)
                {
                    foreach (var hypervisor in Configuration.Hypervisors)
                    {
                        var binding = Configuration.NetworkBindings.Single(b => hypervisor.Id.Equals(b.HypervisorId) && network.Name.Equals(b.NetworkName));
                        var custom = Configuration.CustomPorts.Single(p => hypervisor.Id.Equals(p.HypervisorId) && network.Name.Equals(p.NetworkName));
                        custom.VirtualPortId = Guid.NewGuid().ToString();
                        ports.Add(new VirtualMachinePortConfiguration
                        {
                            HypervisorId = hypervisor.Id, Id = custom.VirtualPortId, NetworkName = network.Name, NetworkBridgeId = binding.NetworkBridgeId,
                            Name = network.Name, IpAddress = custom.IpAddress, VlanId = custom.VlanId
                        });
                        if (network.NetworkType == NetworkType.Target)
                        {
                            ports.Add(new HostPortConfiguration
                            {
                                HypervisorId = hypervisor.Id, Id = custom.VirtualPortId, NetworkName = network.Name, NetworkBridgeId = binding.NetworkBridgeId,
                                Name = network.Name, IpAddress = custom.InitiatorIP, VlanId = custom.VlanId
                            });
                        }
                    }
                }
                Configuration.VirtualPorts = ports.ToArray();
                return OperationActionResult.Success;
            }

            /// <summary>
            /// The template restarts the new server after reading its clock through
            /// System.Management, which runs on Windows only; elsewhere the server is restarted
            /// without that.
            /// </summary>
            protected override void SetDcsxReboot(string actionKey)
            {
                if (OperatingSystem.IsWindows())
                {
                    base.SetDcsxReboot(actionKey);
                    return;
                }
                SetMethod(actionKey, (parent, e) =>
                {
                    var server = GetActionHostTask(parent).VirtualMachineConnection;
                    return FromResultState(new RebootInstallAction { ComputerName = server.Host, Credential = server.Credential, SkipIfBootUpAfter = DateTime.MaxValue }.Execute().State);
                });
            }
        }

        private TemplateRun Run(Type template)
        {
            var run = new TemplateRun(template);
            var configuration = (ProxmoxGuestOsDeploymentConfiguration)run.Template.Configuration;
            configuration.ClusterConnection = new StorableConnectionData { Host = "localhost", Credential = Root };
            configuration.Prefix = "PVX";
            return run;
        }

        /// <summary>
        /// What the wizard's pages set after the cluster step: the server's size, passwords, the
        /// installation image and plug-in package, and a custom address for each node's port
        /// (address 20 + n of network 127.0.1x.0/24 for the x-th network and the n-th node).
        /// </summary>
        private void Configure(ProxmoxGuestOsDeploymentConfiguration configuration)
        {
            var image = Path.Combine(_folder, "WindowsServer2022.iso");
            File.WriteAllBytes(image, new byte[64 << 10]);
            var package = Path.Combine(_folder, "evvevex-pve-plugin_1.2.0_all.deb");
            File.WriteAllBytes(package, new byte[8 << 10]);
            configuration.CpuCount = 6;
            configuration.RamSizeMb = 12288;
            configuration.DiskMaxSizeBytes = 90UL << 30;
            configuration.TimeZoneId = "UTC";
            configuration.AdministratorName = "Administrator";
            configuration.AdministratorPassword = "Admin-Passw0rd".ToSecureString();
            configuration.DcsAdminPassword = "DcsAdmin-Passw0rd".ToSecureString();
            configuration.SysprepIsoPath = image;
            configuration.PluginInstallerPath = package;
            configuration.LogFolder = _folder;
            configuration.TimeoutInMinutes = 1;
            var customPorts = new List<CustomPortConfiguration>();
            for (var i = 0; i < configuration.Networks.Length; i++)
            {
                var network = configuration.Networks[i];
                network.Network = IPAddress.Parse($"127.0.{10 + i}.0");
                network.Cidr = 24;
                if (network.NetworkType == NetworkType.Management)
                {
                    network.DefaultGateway = IPAddress.Parse($"127.0.{10 + i}.1");
                    network.DnsServers = new[] { network.DefaultGateway };
                }
                customPorts.AddRange(configuration.Hypervisors.Select((host, n) => new CustomPortConfiguration
                {
                    HypervisorId = host.Id, NetworkName = network.Name, UseExpertMode = true,
                    IpAddress = IPAddress.Parse($"127.0.{10 + i}.{20 + n}"),
                    InitiatorIP = network.NetworkType == NetworkType.Target ? IPAddress.Parse($"127.0.{10 + i}.{30 + n}") : null
                }));
            }
            configuration.CustomPorts = customPorts.ToArray();
        }

        [Fact]
        public void AnEvveVexServerIsDeployedOnEachNode()
        {
            var names = _nodes.Select(n => n.Name).ToArray();
            using (var run = Run(typeof(LoopbackProxmoxDeploymentTemplate)))
            {
                var configuration = (ProxmoxGuestOsDeploymentConfiguration)run.Template.Configuration;
                Assert.Empty(TemplateRun.UnboundOrUnmapped(run.Template));
                run.Complete("Cluster");
                Assert.Equal(names, configuration.Hypervisors.Select(h => h.Id));
                Assert.Equal(6, configuration.PhysicalAdapters.Count(a => !a.IsPreconfigured));
                Configure(configuration);
                run.Complete("Settings");
                // The plan holds each node's part (its bridges and ports) and each server's part.
                Assert.Empty(TemplateRun.UnboundOrUnmapped(run.Template));
                Assert.Equal(6, run.Template.Actions.AllNodes.Count(a => a.NameKey.EndsWith("^CreateNetworkBridge")));
                run.Complete("Deployment");
            }

            var servers = new List<EstateServer>();
            for (var n = 0; n < _nodes.Length; n++)
            {
                var proxmox = EstateProxmoxNode.Of(_nodes[n]);
                Assert.Equal(new[] { "nb1", "nb2", "nb3" }, proxmox.Interfaces.Where(i => i.Type == "bridge").Select(i => i.Name));
                Assert.Contains(proxmox.Storages, s => s.Name == "evvevex");
                Assert.NotEmpty(proxmox.Plugins);
                var vm = Assert.Single(_nodes[n].VirtualMachines);
                Assert.Equal(("PVX-" + names[n], 6, 12288L), (vm.Name, vm.ProcessorCount, vm.MemoryMb));

                var guest = Estate.Current.Find(vm.Name);
                Assert.Equal(new[] { IPAddress.Parse($"127.0.10.{20 + n}") }, guest.NetworkAdapters.SelectMany(a => a.Addresses).Where(a => a.ToString().StartsWith("127.0.10.")));
                Assert.True(guest.LocalUsers.ContainsKey("DcsAdmin"));
                Assert.Equal(1, guest.RebootCount);
                servers.Add(guest.EvveVex.Server);
            }
            var group = servers[0].Group;
            Assert.Same(group, servers[1].Group);
            Assert.Equal(servers, group.Servers);
            Assert.Equal(names, group.Clients.Select(c => c.Name));
            Assert.All(group.Clients, host => Assert.NotEmpty(host.PreferredServerIds));
        }

        /// <summary>
        /// Pools made by the deployment, their unit written "128 MB": each server's pool gets the
        /// default unit of 128 MB.
        /// </summary>
        [Fact]
        public void APoolWhoseUnitIsNoNumberIsMadeWithTheDefaultUnit()
        {
            using (var run = Run(typeof(LoopbackProxmoxDeploymentTemplate)))
            {
                var configuration = (ProxmoxGuestOsDeploymentConfiguration)run.Template.Configuration;
                run.Complete("Cluster");
                Configure(configuration);
                configuration.AutoCreatePool = true;
                configuration.PoolSettings = configuration.Hypervisors.Select(h => new PoolConfiguration
                {
                    HostName = h.Id, SauSize = "128 MB", MaxTier = 1,
                    StorageDevices = configuration.AvailableDisks.Where(d => d.HypervisorId == h.Id).Select(d => new PoolStorageDeviceItem
                    {
                        Name = d.Name, Id = d.Id_Link, Tier = 1, MaxTier = 1, ActualCapacity = d.Size, IsSelected = true, SerialId = ProxmoxScsiSerialId.GenerateRandomId(20)
                    }).ToList()
                }).ToArray();
                run.Complete("Settings");
                run.Complete("Deployment");
            }

            Assert.All(_nodes, node => Assert.Equal(128u, Assert.Single(Estate.Current.Find(Assert.Single(node.VirtualMachines).Name).EvveVex.Server.Pools).Sau));
        }

        /// <summary>
        /// A bridge id found on both nodes (as the ids of bridges made outside the template are
        /// their names), with the management network on it on the first node and a target network
        /// on the second: the second node's bridge is given the target network.
        /// </summary>
        [Fact]
        public void EachNodesBridgeIsGivenTheNetworkBoundToItOnThatNode()
        {
            string bridgeName, targetName;
            using (var run = Run(typeof(LoopbackProxmoxDeploymentTemplate)))
            {
                var configuration = (ProxmoxGuestOsDeploymentConfiguration)run.Template.Configuration;
                run.Complete("Cluster");
                var (first, second) = (_nodes[0].Name, _nodes[1].Name);
                var management = configuration.Networks.Single(n => n.NetworkType == NetworkType.Management).Name;
                var sharedId = configuration.NetworkBindings.Single(b => b.HypervisorId == first && b.NetworkName == management).NetworkBridgeId;
                targetName = configuration.Networks.First(n => n.NetworkType == NetworkType.Target).Name;
                var oldId = configuration.NetworkBindings.Single(b => b.HypervisorId == second && b.NetworkName == targetName).NetworkBridgeId;
                var bridge = configuration.NetworkBridges.Single(b => b.HypervisorId == second && b.Id == oldId);
                bridge.Id = sharedId;
                bridgeName = bridge.Name;
                foreach (var binding in configuration.NetworkBindings.Where(b => b.HypervisorId == second && b.NetworkBridgeId == oldId))
                    binding.NetworkBridgeId = sharedId;
                configuration.PhysicalAdapters.Single(a => a.HypervisorId == second && a.NetworkBridgeId == oldId).NetworkBridgeId = sharedId;
                Configure(configuration);
                run.Complete("Settings");
                run.Complete("Deployment");
            }

            Assert.Equal(targetName, EstateProxmoxNode.Of(_nodes[1]).Interfaces.Single(i => i.Name == bridgeName).Comments);
        }

        /// <summary>
        /// The DcsAdmin password left out: the check of the settings catches it, and nothing is
        /// planned or made on the node. The management network's address left out (its gateway
        /// given) is reported by the check as well.
        /// </summary>
        [Fact]
        public void AMissingDcsAdminPasswordOrNetworkAddressIsCaughtBeforeTheDeployment()
        {
            using (var run = Run(typeof(LoopbackProxmoxDeploymentTemplate)))
            {
                var configuration = (ProxmoxGuestOsDeploymentConfiguration)run.Template.Configuration;
                run.Complete("Cluster");
                Configure(configuration);
                configuration.DcsAdminPassword = null;

                Assert.Equal(ActionBlockRunResult.Failed, run.RunTo("Settings"));
                Assert.Equal("Settings", run.SelectedStep);
                Assert.Equal(SmartDeployment.Templates.Resources.EmptyPasswordMessage, run.Action("BuildWorkflow^ValidateConfiguration").Details.Text);
                Assert.Empty(run.Template.Actions["Deploy^Hypervisors"].Children);

                var management = configuration.Networks.Single(n => n.NetworkType == NetworkType.Management);
                management.Network = null;
                Assert.Contains(configuration.Validate(), r => r.Message.Contains(management.Name));
            }
            Assert.All(_nodes, node => Assert.Empty(node.VirtualMachines));
        }
    }
}
