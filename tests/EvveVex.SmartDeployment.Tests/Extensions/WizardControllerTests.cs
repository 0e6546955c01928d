/*
 * Runs the wizard's controllers against the stub estate, each in the order its screen calls them.
 * Every scenario first goes through Open. Open starts a new engine on a depot, lets the selection
 * controller discover its options and selects the first template of the wanted type. A deployment
 * then queries the hosts, loads a generated configuration file, builds the plan and deploys. The
 * update connects, runs its pre-update commands, updates one server and finishes. Close and
 * Dispose tear down the engine and the estate and delete the files written under the temporary
 * prefix.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using EvveVex.SmartDeployment.Engine.Model.Depot;
using EvveVex.SmartDeployment.Engine.Workflow;
using EvveVex.SmartDeployment.Extensions.Controllers;
using EvveVex.SmartDeployment.Extensions.Depot;
using EvveVex.SmartDeployment.Stubs.Estate;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.GuestOs;
using EvveVex.SmartDeployment.Templates.Update;
using EvveVex.SmartDeployment.Tests.GuestOs;
using EvveVex.SmartDeployment.Tests.ServerTemplates;
using Xunit;

namespace EvveVex.SmartDeployment.Tests.Extensions
{
    /// <summary>
    /// HypervTemplateDepot with the guest OS templates whose default networks are loopback ranges
    /// and whose port plan probes no address (see HypervEstate); the update template as it is.
    /// </summary>
    public class LoopbackHypervTemplateDepot : HypervTemplateDepot
    {
        /// <summary>
        /// Built once, so every read of Templates returns the same metadata instances.
        /// </summary>
        private readonly TemplateMetadata[] _templates;

        public LoopbackHypervTemplateDepot()
        {
            // Swaps only the two guest OS templates for their loopback subclasses; every other
            // entry keeps its original metadata object.
            _templates = base.Templates.Select(metadata =>
                metadata.Type == typeof(HypervGuestOsDeploymentTemplate) ? new TemplateMetadata { Type = typeof(LoopbackHypervDeploymentTemplate) } :
                metadata.Type == typeof(HypervGuestOsScalabilityTemplate) ? new TemplateMetadata { Type = typeof(LoopbackHypervScalabilityTemplate) } :
                metadata).ToArray();
        }

        public override TemplateMetadata[] Templates => _templates;
    }

    /// <summary>
    /// The wizard's controllers on WinEngine started with the wizard's depot, each driven in the
    /// order of its caller: Cluster.Initialize picks the scenario's template through the
    /// selection, Cluster then queries, loads the XML file and deploys; UpdateTemplateViewModel
    /// connects and updates each server.
    /// </summary>
    [Collection(EvveVex.SmartDeployment.Tests.ClusterStorage.EstateCollection.Name)]
    public class WizardControllerTests : IDisposable
    {
        /// <summary>
        /// Bound on each controller call's task; a call still running after two minutes makes
        /// WaitAsync throw and fails the test.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);

        private readonly HypervEstate _estate = new HypervEstate();
        /// <summary>
        /// A path prefix without an extension; the tests append .xml and .msi, and Dispose deletes
        /// both.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), "wizard-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Null until Open and after Close; each Open replaces it with a new engine.
        /// </summary>
        private EngineController _engine;

        public WizardControllerTests()
        {
            // Removes any file left at the engine's default path before the test starts; Dispose
            // removes it again.
            File.Delete(FileNameController.GetDefaultPath());
        }

        public void Dispose()
        {
            Close();
            File.Delete(FileNameController.GetDefaultPath());
            File.Delete(_file + ".xml");
            File.Delete(_file + ".msi");
            _estate.Dispose();
        }

        private void Close()
        {
            // Makes Close callable before any engine exists and callable twice, from Open and from
            // Dispose.
            if (_engine == null)
                return;
            _engine.Exit();
            _engine.Engine.Dispose();
            _engine = null;
        }

        /// <summary>Starts the engine on the depot and opens the scenario's template as Cluster.Initialize does.</summary>
        private async Task<StepRunResult> Open<T>(TemplateDepot depot)
        {
            // Any earlier engine is closed first, so a test that opens twice runs the second
            // template on a new engine.
            Close();
            _engine = new EngineController(new WinEngine(depot));
            _engine.Start();
            var selection = new HypervTemplateSelectionController(_engine);
            // Discovery must succeed before AvailableTemplates is read.
            Assert.False((await selection.DiscoverOptions().WaitAsync(Timeout)).IsFaulted);
            // Matches the type or any subclass, so asking for the deployment template also finds
            // LoopbackHypervDeploymentTemplate; First throws if neither is listed.
            selection.Configuration.TemplateId = selection.Configuration.AvailableTemplates.First(m => m.Type.IsSubclassOf(typeof(T)) || m.Type == typeof(T)).Id;
            return await selection.Select().WaitAsync(Timeout);
        }

        private static void AssertSucceeded(StepRunResult result)
        {
            // On failure, the message joins every bad action as its caption, a colon and its
            // details text, separated by semicolons; missing details leave nothing after the
            // colon.
            Assert.True(!result.IsFaulted, string.Join("; ", result.Actions.Where(a => a.IsBad).Select(a => a.Caption + ": " + a.Details?.Text)));
        }

        [Fact]
        public async Task TheSelectionOpensTheDeploymentTemplateOfTheDepot()
        {
            var result = await Open<HypervGuestOsDeploymentTemplate>(new HypervTemplateDepot());

            AssertSucceeded(result);
            Assert.True(result.TemplateChanged);
            Assert.IsType<HypervGuestOsDeploymentTemplate>(_engine.Engine.Template);
            Assert.False(_engine.Engine.IsSelectionTemplate);
            // A successful selection leaves the new template on its QueryData step.
            Assert.Equal("QueryData", _engine.Engine.StepDriver.SelectedStep.NameKey);
        }

        /// <summary>
        /// A configuration file of the hosts: the virtual machines' names (EVX-A, EVX-B, ...),
        /// processors and virtual disk, a management network on custom loopback addresses on a
        /// switch of each host, and loopback target and mirror networks on a second one.
        /// </summary>
        internal static string ConfigurationXml(string[] hosts)
        {
            // Concatenates one fragment per host, passing the host and its index.
            string Each(Func<string, int, string> line) => string.Concat(hosts.Select((host, i) => line(host, i)));
            string Network(string name, string attributes, Func<string, int, string> binding) =>
                $"<NetworkBindingConfiguration Name='{name}' Type='{name}' {attributes}><HostBindings>{Each(binding)}</HostBindings></NetworkBindingConfiguration>";
            string Switch(string name, string adapter) =>
                Each((host, i) => $"<VirtualSwitchConfiguration Name='{name}' Host='{host}'><PhysicalAdapters><PhysicalAdapter Name='{adapter}' /></PhysicalAdapters></VirtualSwitchConfiguration>");
            // The VM name letter is 'A' plus the index, so two hosts give EVX-A and EVX-B.
            // Management is static, with the last address byte 101 plus the index, on switch Front
            // over adapter Storage 1. Target and Mirror use switch Back over Storage 2; these are
            // adapter names that AddHost creates. CPU 6 is what Deploy later reads back as
            // CpuCount.
            return "<HypervXmlConfigurationTemplate Version='1.0.4' DataSourceType='Cluster'>"
                + $"<Hypervisors>{Each((host, i) => $"<HostConfiguration HostName='{host}' VmName='EVX-{(char)('A' + i)}' />")}</Hypervisors><Network><Networks>"
                + Network("Management", "DHCP='false' IPRange='127.50.0.0' CIDR='24' Gateway='127.50.0.1'", (host, i) => $"<NetworkHostBinding Host='{host}' IP='127.50.0.{101 + i}' VirtualSwitch='Front' />")
                + Network("Target", "IPRange='127.60.0.0' CIDR='24'", (host, i) => $"<NetworkHostBinding Host='{host}' VirtualSwitch='Back' />")
                + Network("Mirror", "IPRange='127.61.0.0' CIDR='24'", (host, i) => $"<NetworkHostBinding Host='{host}' VirtualSwitch='Back' />")
                + $"</Networks><VirtualSwitches>{Switch("Front", "Storage 1")}{Switch("Back", "Storage 2")}</VirtualSwitches></Network>"
                + "<VM CPU='6' RAM='8192' DiskSizeGB='80' TimeZone='UTC' LanguagePackTag='en-US' AutoCreatePool='true' />"
                + "<VirtualDisk Create='true' Format='true' Name='Shared' SizeGB='100' /></HypervXmlConfigurationTemplate>";
        }

        /// <summary>
        /// The deployment as the wizard runs it on a cluster of loopback hosts: selection, connect
        /// and query, the configuration file, the plan and the deployment.
        /// </summary>
        private async Task Deploy(params string[] hosts)
        {
            // The hosts go into the estate and into a cluster before the template opens, so the
            // query can find them.
            foreach (var host in hosts)
                _estate.AddHost(host);
            Estate.Current.AddCluster("hvcluster", string.Empty, hosts);
            AssertSucceeded(await Open<HypervGuestOsDeploymentTemplate>(new LoopbackHypervTemplateDepot()));
            var controller = new HypervGuestOsDeploymentTemplateController(_engine);
            var configuration = controller.Configuration;
            HypervGuestOsTests.Prepare(configuration, _estate);

            AssertSucceeded(await controller.QueryData().WaitAsync(Timeout));
            // The query lists the hypervisors in the order the cluster was given them.
            Assert.Equal(hosts, configuration.Hypervisors.Select(h => h.Id));

            File.WriteAllText(_file + ".xml", ConfigurationXml(hosts));
            configuration.XmlConfigurationPath = _file + ".xml";
            // Loading the file sets values over the queried ones: CPU count 6 and the first host's
            // VM name EVX-A come from it.
            AssertSucceeded(await controller.LoadXmlConfiguration().WaitAsync(Timeout));
            Assert.Equal(6, configuration.CpuCount);
            Assert.Equal("EVX-A", configuration.Hypervisors[0].ComputerName);

            AssertSucceeded(await controller.BuildWorkflow().WaitAsync(Timeout));
            // VM resources stay editable until Deploy runs and are locked after it.
            Assert.True(controller.CanEditVmResources());
            AssertSucceeded(await controller.Deploy().WaitAsync(Timeout));
            Assert.False(controller.CanEditVmResources());
            Assert.True(controller.TemplateCompleted);
        }

        [Fact]
        public async Task TheDeploymentControllerLoadsTheFileQueriesTheHostsAndDeploys()
        {
            await Deploy("localhost", "127.0.0.1");

            // Each host ends with exactly one VM, named in host order as the file gave them.
            var guests = new[] { "localhost", "127.0.0.1" }.Select(name => Estate.Current.Find(name).VirtualMachines.Single()).ToArray();
            Assert.Equal(new[] { "EVX-A", "EVX-B" }, guests.Select(vm => vm.GuestName));
            // Both VMs' servers share one group object, which holds the single virtual disk the
            // file asked for.
            var group = Estate.Current.Find("EVX-A").EvveVex.Server.Group;
            Assert.Same(group, Estate.Current.Find("EVX-B").EvveVex.Server.Group);
            Assert.Equal("Shared", Assert.Single(group.VirtualDisks).Name);
            Assert.All(new[] { "localhost", "127.0.0.1" }, name => Assert.Contains(Estate.Current.Find(name).Hyperv.Switches, s => s.Name == "Back"));
        }

        [Fact]
        public async Task TheScalabilityControllerDiscoversTheDeploymentAndQueriesItsNewNode()
        {
            // Deploys on one host, then adds a second host and links it to the cluster on both
            // sides: the cluster's node list and the host's cluster reference.
            await Deploy("localhost");
            var newNode = _estate.AddHost("127.0.0.1");
            var cluster = Estate.Current.Find("localhost").Cluster;
            cluster.Nodes.Add(newNode.Name);
            newNode.Cluster = cluster;

            AssertSucceeded(await Open<HypervGuestOsScalabilityTemplate>(new LoopbackHypervTemplateDepot()));
            var controller = new HypervGuestOsScalabilityTemplateController(_engine);
            var configuration = controller.Configuration;
            HypervGuestOsTests.Prepare(configuration, _estate);
            // Connects through the management address that the configuration file assigned to the
            // first host's binding, the one ending in 101.
            configuration.InitialConnection = new StorableConnectionData { Host = "127.50.0.101", Credential = new NetworkCredential(@".\DcsAdmin", "Dcs-Pa55") };
            configuration.HostCredential = HypervEstate.HostCredential;

            AssertSucceeded(await controller.Discover().WaitAsync(Timeout));
            var discovered = (IGuestOsConfiguration<EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate.HypervXmlConfigurationTemplate>)configuration.DiscoveredConfiguration;
            // Discovery rebuilds the existing deployment, which holds only the original host; the
            // query then returns only the node that is not yet part of it.
            Assert.Equal(new[] { "localhost" }, discovered.Hypervisors.Select(h => h.Id));
            AssertSucceeded(await controller.QueryData().WaitAsync(Timeout));
            Assert.Equal(new[] { "127.0.0.1" }, configuration.Hypervisors.Select(h => h.Id));
        }

        /// <summary>
        /// The update of a server group's server, which the wizard reaches over the network (a
        /// loopback address, not this machine, so the server restarts on its own).
        /// </summary>
        [Fact]
        public async Task TheUpdateControllerConnectsAndUpdatesTheServer()
        {
            var machine = ServerTemplateRunTests.GroupMember(Estate.Reset(), "127.0.0.5");
            AssertSucceeded(await Open<UpdateTemplate>(new HypervTemplateDepot()));
            var controller = new UpdateTemplateController(_engine);
            var configuration = controller.Configuration;
            configuration.WaitHostsDelay = 0;
            configuration.WaitVirtualDisksDelay = 0;

            configuration.InitialServer = new StorableConnectionData { Host = "127.0.0.5", Credential = ServerTemplateRunTests.Admin };
            AssertSucceeded(await controller.Connect().WaitAsync(Timeout));
            var server = Assert.Single(configuration.Servers);
            // The initial server can still be changed after connecting; the pre-update commands
            // lock it.
            Assert.True(controller.CanEditInitialServer());

            // The package's version is the one UpdateServer installs, which is checked later as
            // the server's product build.
            configuration.InstallerPath = DepotRun.WriteMsiTo(_file + ".msi", ServerTemplateRunTests.Package("EvveVex Storage Server", "15.0.1000.0", ServerTemplateRunTests.ServerUpgradeCode));
            AssertSucceeded(await controller.__PreUpdate_1().WaitAsync(Timeout));
            AssertSucceeded(await controller.__PreUpdate_2().WaitAsync(Timeout));
            Assert.False(controller.CanEditInitialServer());
            // IsServerRebooted is false before UpdateServer and true after it, with the server
            // running again.
            Assert.False(controller.IsServerRebooted(server));
            AssertSucceeded(await controller.UpdateServer(server).WaitAsync(Timeout));
            Assert.True(controller.IsServerRebooted(server));
            Assert.Equal(new Version(15, 0, 1000, 0), machine.EvveVex.Server.ProductBuild);
            Assert.True(machine.EvveVex.Server.IsRunning);
            AssertSucceeded(await controller.PostUpdate().WaitAsync(Timeout));
            Assert.True(controller.TemplateCompleted);
        }
    }
}
