using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Model.Depot;
using EvveVex.SmartDeployment.Engine.Workflow;
using EvveVex.SmartDeployment.Engine.Workflow.Drivers;
using EvveVex.SmartDeployment.Engine.Workflow.States;
using EvveVex.SmartDeployment.Stubs.Estate;
using EvveVex.SmartDeployment.Templates.GuestOs;
using EvveVex.SmartDeployment.Tests.ServerTemplates;
using HypervXmlConfigurationTemplate = EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate.HypervXmlConfigurationTemplate;
using Xunit;

namespace EvveVex.SmartDeployment.Tests.GuestOs
{
    /// <summary>
    /// The Hyper-V deployment as the library's caller runs it: the default networks come from
    /// loopback ranges chosen here instead of the scan of private ranges.
    /// </summary>
    public class LoopbackHypervDeploymentTemplate : HypervGuestOsDeploymentTemplate
    {
        protected override Tuple<IPAddress, byte>[] GetDefaultNetRanges(int netCount)
        {
            return HypervEstate.LoopbackRanges(netCount);
        }

        protected override OperationActionResult BuildNetworkConfigurationMethod(OperationAction parent, ActionResultArguments e)
        {
            return HypervEstate.WithoutProbes(Configuration, () => base.BuildNetworkConfigurationMethod(parent, e));
        }
    }

    /// <summary>
    /// The Hyper-V scalability template with the same loopback ranges.
    /// </summary>
    public class LoopbackHypervScalabilityTemplate : HypervGuestOsScalabilityTemplate
    {
        protected override Tuple<IPAddress, byte>[] GetDefaultNetRanges(int netCount)
        {
            return HypervEstate.LoopbackRanges(netCount);
        }

        protected override OperationActionResult BuildNetworkConfigurationMethod(OperationAction parent, ActionResultArguments e)
        {
            return HypervEstate.WithoutProbes(Configuration, () => base.BuildNetworkConfigurationMethod(parent, e), (IGuestOsConfiguration<HypervXmlConfigurationTemplate>)Configuration.DiscoveredConfiguration);
        }
    }

    /// <summary>
    /// The depot that the tests declare: the Hyper-V templates with the loopback ranges above (as
    /// HypervTemplateDepot lists them for the wizard, without those ranges) and the vSphere guest OS
    /// template, which no depot of the library lists.
    /// </summary>
    public class GuestOsTestDepot : TemplateDepot
    {
        public override TemplateMetadata[] Templates { get; } =
        {
            new TemplateMetadata { Type = typeof(LoopbackHypervDeploymentTemplate), Title = "Hyper-V deployment" },
            new TemplateMetadata { Type = typeof(LoopbackHypervScalabilityTemplate), Title = "Hyper-V add node" },
            new TemplateMetadata { Type = typeof(VimGuestOsTemplate), Title = "vSphere guest OS" }
        };

        public override TemplateMetadata SelectionTemplate => null;
    }

    /// <summary>
    /// A Hyper-V estate of loopback-named hosts and the engine that runs a guest OS template on it.
    /// </summary>
    public sealed class HypervEstate : IDisposable
    {
        public static readonly NetworkCredential HostCredential = new NetworkCredential("hvadmin", "Host-Pa55");

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "hv-" + Guid.NewGuid().ToString("N"));

        private class TestEngine : WinEngine
        {
            public TestEngine(TemplateDepot depot, string filePath) : base(depot)
            {
                FilePath = filePath;
            }
        }

        public HypervEstate()
        {
            Estate.Reset();
            Directory.CreateDirectory(_folder);
            SysprepIso = Path.Combine(_folder, "install.iso");
            File.WriteAllBytes(SysprepIso, Encoding.ASCII.GetBytes("an installation image of Windows"));
            SmpPackage = Path.Combine(_folder, "smp.msi");
            DepotRun.WriteMsiTo(SmpPackage, new Dictionary<string, string>
            {
                ["ProductName"] = "EvveVex Storage Management Provider",
                ["Manufacturer"] = "EvveVex",
                ["ProductVersion"] = "2.1.0",
                ["UpgradeCode"] = "{88C86F51-40A4-4645-ABBF-BC17C288CE49}",
                ["ProductCode"] = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}"
            });
            // The image holds the EvveVex server, as the wizard's downloads do.
            Estate.Current.GuestImageSetup = guest => EstateServerGroup.Install(guest, new Version(10, 0, 8, 100), "VSAN");
        }

        public string SysprepIso { get; }

        public string SmpPackage { get; }

        public void Dispose()
        {
            Estate.Current.GuestImageSetup = null;
            Directory.Delete(_folder, true);
        }

        /// <summary>Loopback /24 networks for the default configuration, none of them probed.</summary>
        public static Tuple<IPAddress, byte>[] LoopbackRanges(int count)
        {
            return Enumerable.Range(0, count).Select(i => Tuple.Create(IPAddress.Parse($"127.{60 + i}.0.0"), (byte)24)).ToArray();
        }

        /// <summary>
        /// Plans the ports with every network on DHCP, so that no free address is probed by ping
        /// (every loopback address answers), then gives the ports of the static networks their
        /// addresses: a virtual machine's port its custom port's, a host's port the next address
        /// of its network that no custom port holds.
        /// </summary>
        public static OperationActionResult WithoutProbes(IGuestOsConfiguration<HypervXmlConfigurationTemplate> configuration, Func<OperationActionResult> plan, IGuestOsConfiguration<HypervXmlConfigurationTemplate> existing = null)
        {
            var statics = configuration.Networks.Where(n => !n.UseDhcp).ToArray();
            foreach (var network in statics)
                network.UseDhcp = true;
            OperationActionResult result;
            try
            {
                result = plan();
            }
            finally
            {
                foreach (var network in statics)
                    network.UseDhcp = false;
            }
            var custom = configuration.CustomPorts ?? new CustomPortConfiguration[0];
            foreach (var network in statics)
            {
                var taken = custom.Where(c => c.NetworkName == network.Name).Select(c => c.IpAddress)
                    .Concat((existing?.VirtualPorts ?? new VirtualPortConfiguration[0]).Where(p => p.NetworkName == network.Name).Select(p => p.IpAddress)).ToList();
                var next = 10;
                foreach (var port in configuration.VirtualPorts.Where(p => p.NetworkName == network.Name))
                {
                    var customPort = custom.FirstOrDefault(c => c.VirtualPortId == port.Id);
                    if (customPort != null)
                    {
                        port.IpAddress = customPort.IpAddress;
                        continue;
                    }
                    var bytes = network.Network.GetAddressBytes();
                    do
                        bytes[3] = (byte)next++;
                    while (taken.Contains(new IPAddress(bytes)));
                    port.IpAddress = new IPAddress(bytes);
                }
            }
            return result;
        }

        /// <summary>
        /// A Hyper-V host reached as <paramref name="name"/>: its management adapter holds 127.0.0.1
        /// (where the host's name resolves without DNS), two free adapters, a boot disk and
        /// <paramref name="poolDisks"/> offline disks for the pool.
        /// </summary>
        public EstateMachine AddHost(string name, int poolDisks = 2)
        {
            var host = Estate.Current.AddMachine(name, HostCredential);
            host.Features.Add(HypervRules.Feature);
            host.CpuCount = 16;
            host.MemoryBytes = 64L << 30;
            // The hosts' administrators may configure the storage management provider.
            host.EvveVex.Smp = new EstateSmpProvider();
            host.EvveVex.Smp.GrantedAccounts.Add(SmpRules.Administrators);
            host.Services.Add("MSiSCSI", new EstateService("MSiSCSI", ServiceStartMode.Manual, ServiceControllerStatus.Stopped));
            var boot = new EstateDisk { Number = 0, Size = 500L << 30, IsBoot = true, PartitionStyle = EstatePartitionStyle.Gpt };
            boot.Partitions.Add(new EstatePartition { Number = 1, DriveLetter = 'C', Size = 400L << 30, FreeSpace = 300L << 30, FileSystem = "NTFS" });
            host.Disks.Add(boot);
            for (var i = 1; i <= poolDisks; i++)
                host.Disks.Add(new EstateDisk { Number = i, Size = 200L << 30, IsOnline = false, SerialNumber = name + "-disk" + i });
            var hostIndex = Estate.Current.Machines.Count;
            var management = new EstateNetworkAdapter { Name = "Management", Description = "Ethernet adapter", DeviceId = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}", MacAddress = $"0A-00-00-00-{hostIndex:X2}-00" };
            management.Addresses.Add(IPAddress.Loopback);
            management.SubnetMasks.Add(IPAddress.Parse("255.0.0.0"));
            host.NetworkAdapters.Add(management);
            for (var i = 1; i <= 2; i++)
                host.NetworkAdapters.Add(new EstateNetworkAdapter { Name = "Storage " + i, Description = "Ethernet adapter", DeviceId = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}", MacAddress = $"0A-00-00-00-{hostIndex:X2}-{i:X2}", DhcpEnabled = true });
            return host;
        }

        public EngineBase Engine { get; private set; }

        /// <summary>Starts the engine on the depot's template of that type.</summary>
        public T Open<T>() where T : TemplateBase
        {
            var depot = new GuestOsTestDepot();
            var engine = new TestEngine(depot, Path.Combine(_folder, Guid.NewGuid().ToString("N") + FileNameController.Extension));
            engine.FromState(EngineState.GetNew(depot.Templates.First(t => t.Type == typeof(T))));
            engine.Mount();
            Engine = engine;
            return (T)engine.Template;
        }

        /// <summary>
        /// Runs the selected step's actions and waits for the block to end; true when it
        /// succeeded (the engine then selects the next step).
        /// </summary>
        public bool RunStep(string stepName)
        {
            Assert.Equal(stepName, Engine.StepDriver.SelectedStep.NameKey);
            var result = ActionBlockRunResult.None;
            using (var done = new ManualResetEventSlim())
            {
                StepActionDriver.StepsBlockCompletedDelegate completed = (steps, r, e) => { result = r; done.Set(); };
                Engine.StepActionDriver.OnStepsBlockCompleted += completed;
                Assert.True(Engine.StepActionDriver.IsActionTime);
                Engine.StepActionDriver.RunActionsAsync();
                Assert.True(done.Wait(TimeSpan.FromMinutes(2)), "The step " + stepName + " did not end.");
                Engine.StepActionDriver.OnStepsBlockCompleted -= completed;
            }
            return result == ActionBlockRunResult.Success;
        }

        /// <summary>The operations that ended badly, with their details.</summary>
        public string Failures()
        {
            return string.Join("; ", Engine.Template.Actions.AllNodes.Where(a => a.Data is OperationAction op && op.IsBad)
                .Select(a => a.NameKey + ": " + ((OperationAction)a.Data).Details.Text));
        }
    }
}
