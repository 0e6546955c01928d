using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;
using EvveVex.SmartDeployment.Engine.Workflow;
using EvveVex.SmartDeployment.Extensions.Controllers;
using EvveVex.SmartDeployment.Extensions.Downloader;
using EvveVex.SmartDeployment.HypervWizard;
using EvveVex.SmartDeployment.HypervWizard.Helper;
using EvveVex.SmartDeployment.HypervWizard.Model;
using EvveVex.SmartDeployment.HypervWizard.Properties;
using EvveVex.SmartDeployment.HypervWizard.ViewModel;
using EvveVex.SmartDeployment.Stubs.Estate;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.GuestOs;
using EvveVex.SmartDeployment.Tests.ClusterStorage;
using EvveVex.SmartDeployment.Tests.Extensions;
using EvveVex.SmartDeployment.Tests.GuestOs;
using EvveVex.SmartDeployment.Tests.ServerTemplates;
using Xunit;

namespace EvveVex.SmartDeployment.Tests.Wizard
{
    /// <summary>
    /// The wizard's unattended runs, each started from its verb as App.xaml.cs starts it and then
    /// driven through the wizard's model and view models in the order that MainWindow and the
    /// windows it opens call them (no window is shown): on the estate, with the media in the
    /// settings' folders or on a download server on 127.0.0.1.
    /// </summary>
    [Collection(EstateCollection.Name)]
    public class UnattendedRunTests : IDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "wizard-run-" + Guid.NewGuid().ToString("N"));
        private readonly string _previousFolder = Directory.GetCurrentDirectory();
        private readonly HypervEstate _estate = new HypervEstate();
        private readonly Services _services = new Services();

        public UnattendedRunTests()
        {
            // The settings name the media relative to the program's folder, which App makes the
            // current one.
            Directory.CreateDirectory(_folder);
            Directory.SetCurrentDirectory(_folder);
            File.Delete(FileNameController.GetDefaultPath());
            DownloadManager.RetryDelay = TimeSpan.FromMilliseconds(10);
            DownloadManager.Timeout = TimeSpan.FromSeconds(10);
        }

        public void Dispose()
        {
            StopWizard();
            Directory.SetCurrentDirectory(_previousFolder);
            Directory.Delete(_folder, true);
            File.Delete(FileNameController.GetDefaultPath());
            _estate.Dispose();
        }

        private static HypervWizard.Model.Wizard Parser => HypervWizard.Model.Wizard.GetInstance();

        /// <summary>
        /// App.Application_Startup: the download server (the settings' one there, this machine
        /// here, where nothing answers unless a test serves), then the command line decides
        /// whether a human is at the console.
        /// </summary>
        private static void Start(params string[] args)
        {
            DownloadManager.AzureBaseUrl = "http://127.0.0.1:1/";
            typeof(App).GetProperty(nameof(App.IsHumanInteractiveMode)).SetValue(null, Parser.ParseArgumets(args));
        }

        private static readonly FieldInfo WizardInstance = typeof(WizardController).GetField("_wizard", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// WizardController as App creates it, but its engine holds the wizard's depot with the
        /// guest OS templates that take loopback ranges instead of scanning private ones.
        /// </summary>
        private static void StartWizard()
        {
            var wizard = (WizardController)RuntimeHelpers.GetUninitializedObject(typeof(WizardController));
            var engine = new EngineController(new WinEngine(new LoopbackHypervTemplateDepot()));
            engine.Start();
            typeof(WizardController).GetField("_engineController", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(wizard, engine);
            WizardInstance.SetValue(null, wizard);
        }

        private static void StopWizard()
        {
            var wizard = (WizardController)WizardInstance.GetValue(null);
            if (wizard == null)
                return;
            wizard.EngineController.Exit();
            wizard.EngineController.Engine.Dispose();
            WizardInstance.SetValue(null, null);
        }

        /// <summary>
        /// The message boxes and dialogs of the run: messages are kept (and answered OK), and the
        /// deployment window runs its view model as DeploymentProgressWindow does, until its last
        /// message.
        /// </summary>
        private sealed class Services : IMessageBoxService, IDialogService
        {
            public List<string> Messages { get; } = new List<string>();

            /// <summary>Whether the run closed its window (an unattended deploy or update does so when it fails).</summary>
            public bool Closed { get; set; }

            private TaskCompletionSource<bool> _message = new TaskCompletionSource<bool>();

            public MessageBoxResult Show(string message, string caption)
            {
                return Show(message, caption, MessageBoxButton.OK, MessageBoxImage.None);
            }

            public MessageBoxResult Show(string message, string caption, MessageBoxButton button, MessageBoxImage image)
            {
                Messages.Add(caption + ": " + message);
                _message.TrySetResult(true);
                return MessageBoxResult.OK;
            }

            public void ShowDialog(WizardPage page) => throw new InvalidOperationException(page + " is not opened unattended.");

            public void ShowDialog(WizardPage page, object dataContext) => ShowDialog(page);

            public async Task ShowDialogAsync(WizardPage page)
            {
                Assert.Equal(WizardPage.DeploymentWindow, page);
                _message = new TaskCompletionSource<bool>();
                new DeploymentProgressViewModel { MessageBoxService = this, CloseAction = () => { } }.StartDeployment();
                await _message.Task.WaitAsync(Timeout);
            }

            public Task ShowDialogAsync(WizardPage page, object dataContext) => ShowDialogAsync(page);
        }

        /// <summary>
        /// The host file of the deploy and addnode verbs: the hosts' configuration for the scenario
        /// on the cluster at the address.
        /// </summary>
        private string WriteHostFile(string configuration, string clusterAddress, string scenario, string initialConnectionHost = null)
        {
            var path = Path.Combine(_folder, scenario + ".xml");
            File.WriteAllText(path, configuration
                .Replace("<HypervXmlConfigurationTemplate ", $"<HypervXmlConfigurationTemplate Scenario='{scenario}' ")
                .Replace("<VirtualDisk ", $"<ClusterAddress>{clusterAddress}</ClusterAddress><InitialConnectionHost>{initialConnectionHost}</InitialConnectionHost><VirtualDisk "));
            return path;
        }

        /// <summary>
        /// MainWindow.Window_Loaded for the deploy and addnode verbs up to the main view: the
        /// scenario and Windows version of the command line, the template, its settings with the
        /// command line's passwords and file, the sign-in of LoginViewModel, the inventory settings
        /// and the configuration sections.
        /// </summary>
        private async Task QueryAsync()
        {
            StartWizard();
            var args = (UnattendedDeployAdd)Parser.CommandParameters;
            var cluster = Cluster.GetInstance();
            cluster.Scenario = args.Scenario;
            cluster.WindowsVersion = args.WindowsVersion;
            cluster.WinType = args.WinType;
            await cluster.Initialize().WaitAsync(Timeout);

            var configuration = cluster.Configuration;
            configuration.Prefix = Settings.Default.Prefix;
            configuration.SysprepIsoPath = Path.GetFullPath(Settings.Default.InstallationMedia2025);
            configuration.WindowsVersion = cluster.WindowsVersion;
            configuration.SysprepImageName = Settings.Default.DefaultImageName;
            configuration.CpuCount = Settings.Default.CpuCount;
            configuration.RamSizeMb = Settings.Default.RamSize * 1024;
            configuration.DiskMaxSizeBytes = Settings.Default.DiskSize * 1024 * 1024 * 1024;
            configuration.TimeZoneId = "UTC"; // this machine's zone there; the file's one applies
            configuration.LanguagePackTag = Settings.Default.LanguagePackTag;
            configuration.AdministratorName = Settings.Default.AdministratorName;
            configuration.MirrorBandwidthWeight = Settings.Default.MirrorBandwidthWeight;
            configuration.TargetBandwidthWeight = Settings.Default.TargetBandwidthWeight;
            configuration.SmpInstallerPath = Path.GetFullPath(Settings.Default.SmpInstallerPackage);
            configuration.EnableMpio = Settings.Default.EnableMpio;
            configuration.WikInstallerPath = Path.GetFullPath(Settings.Default.WikInstallerPackage);
            configuration.AutoCreatePool = Settings.Default.AutoCreatePool;
            configuration.LogFolder = Settings.Default.LogFolder;
            configuration.AdministratorPassword = args.AdministratorPassword;
            configuration.DcsAdminPassword = args.DcsAdminPassword;
            configuration.XmlConfigurationPath = args.XmlConfigurationPath;
            configuration.DataSourceType = args.DataSourceType;

            var credential = args.Credential;
            var scalability = cluster.Scenario == HypervGuestOsConfigurationScenario.ScalabilityHostDeployment;
            await cluster.ConnectAndQueryData(scalability ? args.InitialConnectionHost : null, scalability ? args.DcsAdminPassword : null,
                args.ClusterAddress, credential.UserName, credential.SecurePassword).WaitAsync(Timeout);
            foreach (var host in cluster.Configuration.Hypervisors.Cast<HypervHostConfiguration>())
                host.VirtualMachineDirectory = Settings.Default.HostDatastore;
            new DeploymentConfigurationSectionViewModel(_services, _services);
        }

        /// <summary>
        /// The rest of MainWindow.Window_Loaded for the deploy and addnode verbs: the installation
        /// files and the deploy command.
        /// </summary>
        private async Task RunDeployAddAsync()
        {
            await QueryAsync();
            var main = new MainViewModel { CloseAction = () => _services.Closed = true, DialogService = _services, MessageBoxService = _services };
            await main.DownloadInstallationFilesAsync().WaitAsync(Timeout);
            await main.DeployCommand.ExecuteAsync(null).WaitAsync(Timeout);
        }

        /// <summary>
        /// The deploy verb on a cluster of the hosts, with the media in the settings' folder, as
        /// the download verb leaves them.
        /// </summary>
        private async Task DeployAsync(params string[] hosts)
        {
            foreach (var host in hosts)
                _estate.AddHost(host);
            Estate.Current.AddCluster("hvcluster", string.Empty, hosts);
            File.Copy(_estate.SmpPackage, Path.GetFullPath(Settings.Default.SmpInstallerPackage));
            File.WriteAllText(Path.GetFullPath(Settings.Default.WikInstallerPackage), "the host integration kit");
            File.Copy(_estate.SysprepIso, Path.GetFullPath(Settings.Default.InstallationMedia2025));
            var file = WriteHostFile(WizardControllerTests.ConfigurationXml(hosts), hosts[0], "HvsanDeployment");

            Start("deploy", "-f", file, "-p", "Dcs-Pa55", "-d", "Guest-Pa55", "-c", "hvadmin", "Host-Pa55");
            await RunDeployAddAsync();
            Assert.Equal(Resources.DeploymentCompleted + ": " + Resources.DeploymentCompletedDescription, Assert.Single(_services.Messages));
            Assert.Equal(DeploymentStateEnum.Finished, Cluster.GetInstance().DeploymentState);
            Assert.False(_services.Closed);
        }

        [Fact]
        public async Task TheDeployVerbDeploysTheServersOfTheHostFile()
        {
            await DeployAsync("localhost", "127.0.0.1");

            var guests = new[] { "localhost", "127.0.0.1" }.Select(name => Estate.Current.Find(name).VirtualMachines.Single()).ToArray();
            Assert.Equal(new[] { "EVX-A", "EVX-B" }, guests.Select(vm => vm.GuestName));
            var group = Estate.Current.Find("EVX-A").EvveVex.Server.Group;
            Assert.Same(group, Estate.Current.Find("EVX-B").EvveVex.Server.Group);
            Assert.Equal("Shared", Assert.Single(group.VirtualDisks).Name);
        }

        /// <summary>
        /// With no media in the settings' folder and no download server answering, the deploy
        /// verb closes without deploying.
        /// </summary>
        [Fact]
        public async Task TheDeployVerbClosesWithoutDeployingWhenTheMediaCannotBeDownloaded()
        {
            var hosts = new[] { "localhost", "127.0.0.1" };
            foreach (var host in hosts)
                _estate.AddHost(host);
            Estate.Current.AddCluster("hvcluster", string.Empty, hosts);
            var file = WriteHostFile(WizardControllerTests.ConfigurationXml(hosts), hosts[0], "HvsanDeployment");

            Start("deploy", "-f", file, "-p", "Dcs-Pa55", "-d", "Guest-Pa55", "-c", "hvadmin", "Host-Pa55");
            await RunDeployAddAsync();

            Assert.True(_services.Closed);
            Assert.Empty(_services.Messages);
            Assert.All(hosts, host => Assert.Empty(Estate.Current.Find(host).VirtualMachines));
        }

        [Fact]
        public async Task TheAddNodeVerbAddsTheNewNodesServerToTheDeployment()
        {
            await DeployAsync("localhost");
            var newNode = _estate.AddHost("127.0.0.1");
            var cluster = Estate.Current.Find("localhost").Cluster;
            cluster.Nodes.Add(newNode.Name);
            newNode.Cluster = cluster;
            StopWizard();
            _services.Messages.Clear();
            // The new node's server and its management address follow the first one's.
            var file = WriteHostFile(WizardControllerTests.ConfigurationXml(new[] { "127.0.0.1" }).Replace("EVX-A", "EVX-B").Replace("127.50.0.101", "127.50.0.102"),
                "localhost", "HvsanScalability", "127.50.0.101");

            Start("addnode", "-f", file, "-p", "Dcs-Pa55", "-d", "Guest-Pa55", "-c", "hvadmin", "Host-Pa55");
            await RunDeployAddAsync();

            Assert.Equal(Resources.DeploymentCompleted + ": " + Resources.DeploymentCompletedDescription, Assert.Single(_services.Messages));
            Assert.False(_services.Closed);
            var guest = Estate.Current.Find(Assert.Single(newNode.VirtualMachines).GuestName);
            Assert.Equal("EVX-B", guest.Name);
            Assert.Same(Estate.Current.Find("EVX-A").EvveVex.Server.Group, guest.EvveVex.Server.Group);
        }

        [Fact]
        public async Task TheUpdateVerbUpdatesTheServersOfTheServerGroup()
        {
            var machine = ServerTemplateRunTests.GroupMember(Estate.Current, "127.0.0.5");
            var (main, controller) = await StartUpdateAsync();
            main.UpdateViewModel.TestConnectionEnabled = false;
            var finished = false;
            main.UpdateViewModel.OnUpdateFinish += (sender, e) => finished = true;
            await main.DownloadInstallationFilesAsync().WaitAsync(Timeout);
            // The update runs to its end; the command's clean-up then has WPF's command manager
            // query the commands again, which needs the Windows desktop.
            await Assert.ThrowsAsync<TypeInitializationException>(() => main.DeployCommand.ExecuteAsync(null).WaitAsync(Timeout));

            Assert.True(finished);
            Assert.False(_services.Closed);
            Assert.Empty(_services.Messages);
            Assert.True(controller.TemplateCompleted);
            Assert.Equal(new Version(15, 0, 1000, 0), machine.EvveVex.Server.ProductBuild);
            Assert.True(machine.EvveVex.Server.IsRunning);
        }

        /// <summary>
        /// A server entered after Test Connection reached another one is the one updated: the
        /// update connects to it afresh instead of running on the first one's group.
        /// </summary>
        [Fact]
        public async Task TheUpdateRunsOnTheServerEnteredAfterTestConnection()
        {
            var first = ServerTemplateRunTests.GroupMember(Estate.Current, "127.0.0.5");
            var second = ServerTemplateRunTests.GroupMember(Estate.Current, "127.0.0.6");
            var (main, _) = await StartUpdateAsync();
            var update = main.UpdateViewModel;
            var finished = false;
            update.OnUpdateFinish += (sender, e) => finished = true;
            // Test Connection reaches the first server; its clean-up, which needs the Windows
            // desktop, fails before it ends the command, so the test ends it.
            await Assert.ThrowsAsync<TypeInitializationException>(() => update.TestConnectionCommand.ExecuteAsync(null).WaitAsync(Timeout));
            typeof(UpdateTemplateViewModel).GetProperty(nameof(update.CommandRunning)).SetValue(update, false);
            Assert.StartsWith("127.0.0.5", Assert.Single(update.Servers).Name);
            update.Server = "127.0.0.6";
            await main.DownloadInstallationFilesAsync().WaitAsync(Timeout);
            await Assert.ThrowsAsync<TypeInitializationException>(() => main.DeployCommand.ExecuteAsync(null).WaitAsync(Timeout));

            Assert.True(finished);
            Assert.Empty(_services.Messages);
            Assert.Equal(new Version(15, 0, 1000, 0), second.EvveVex.Server.ProductBuild);
            Assert.Equal(new Version(15, 0, 900, 0), first.EvveVex.Server.ProductBuild);
        }

        /// <summary>
        /// MainWindow.Window_Loaded for the update verb of 127.0.0.5, with the media in the
        /// settings' folder, as the download verb leaves them, the installer that of a newer
        /// server.
        /// </summary>
        private async Task<(MainViewModel Main, UpdateTemplateController Controller)> StartUpdateAsync()
        {
            var admin = ServerTemplateRunTests.Admin;
            Start("update", "-a", "127.0.0.5", "-c", admin.UserName, admin.Password, "-p", ServerTemplateRunTests.DcsAdminPassword, "-h", "0", "-v", "0");
            PlaceOlderMedia();
            DepotRun.WriteMsiTo(Path.GetFullPath(Settings.Default.EvveVexServerInstallerPath), ServerTemplateRunTests.Package("EvveVex Storage Server", "15.0.1000.0", ServerTemplateRunTests.ServerUpgradeCode));

            StartWizard();
            var cluster = Cluster.GetInstance();
            cluster.Scenario = HypervGuestOsConfigurationScenario.Update;
            await cluster.Initialize().WaitAsync(Timeout);
            var controller = new UpdateTemplateController(WizardController.GetInstance().EngineController);
            var args = (UnattendedUpdate)Parser.CommandParameters;
            controller.Configuration.IgnoreProductType = true;
            controller.Configuration.WaitHostsDelay = (int)args.WaitHostsDelay;
            controller.Configuration.WaitVirtualDisksDelay = (int)args.WaitVirtualDisksDelay;
            controller.Configuration.InitialServer = new StorableConnectionData { Host = args.HostName, Credential = args.Credential };
            var main = new MainViewModel { CloseAction = () => _services.Closed = true, DialogService = _services, MessageBoxService = _services };
            main.UpdateViewModel = new UpdateTemplateViewModel(controller, main) { MessageBoxService = _services, DialogService = _services };
            return (main, controller);
        }

        /// <summary>
        /// The media of a download verb, each already in the settings' folder in an older copy
        /// (here a file system's free space is read through an existing path).
        /// </summary>
        private static string[] PlaceOlderMedia(params string[] images)
        {
            var installer = Path.GetFullPath(Settings.Default.EvveVexServerInstallerPath);
            var media = new[] { Settings.Default.SmpInstallerPackage, Settings.Default.WikInstallerPackage, installer }
                .Concat(DownloadManager.HvsanComponentsUrls.Select(url => Path.Combine(Path.GetDirectoryName(installer), Path.GetFileName(url))))
                .Concat(images).Select(Path.GetFullPath).ToArray();
            foreach (var file in media)
                File.WriteAllText(file, "an older copy");
            return media;
        }

        [Fact]
        public async Task TheDownloadVerbDownloadsTheMediaOfTheWindowsVersion()
        {
            Start("download", "-t", "DesktopExperience", "-w", "Server2022", "-r", "0");
            var media = PlaceOlderMedia(Settings.Default.InstallationMedia2022);
            var content = Enumerable.Range(0, 100_000).Select(i => (byte)(i % 253)).ToArray();
            using var server = new DownloadManagerTests.FileServer(content, MD5.HashData(content));
            DownloadManager.AzureBaseUrl = server.BaseUrl;

            var download = new DownloadViewModel { CloseAction = () => _services.Closed = true, MessageBoxService = _services };
            await download.DownloadFilesAsync().WaitAsync(Timeout);

            Assert.True(_services.Closed);
            Assert.Empty(_services.Messages);
            Assert.Equal(100, download.TotalProgressValue);
            Assert.All(media, file => Assert.Equal(content, File.ReadAllBytes(file)));
            Assert.Contains("GET /media/EvveVexServer2022.iso", server.Requests);
            Assert.DoesNotContain(server.Requests, request => request.Contains("2025") || request.Contains("Core"));
        }

        /// <summary>
        /// An unattended download asks nobody: it tries once more for each retry of the command
        /// line, then closes.
        /// </summary>
        [Fact]
        public async Task AFailedDownloadIsRetriedAsTheVerbSaysAndThenCloses()
        {
            Start("download", "-w", "Server2019", "-r", "1");
            PlaceOlderMedia(Settings.Default.InstallationMedia2019);
            var content = new byte[1000];
            using var server = new DownloadManagerTests.FileServer(content, MD5.HashData(content)) { BrokenTransfers = int.MaxValue };
            DownloadManager.AzureBaseUrl = server.BaseUrl;
            DownloadManager.RetryCount = 0;

            var download = new DownloadViewModel { CloseAction = () => _services.Closed = true, MessageBoxService = _services };
            await download.DownloadFilesAsync().WaitAsync(Timeout);

            Assert.True(_services.Closed);
            Assert.Empty(_services.Messages);
            Assert.NotEqual(Resources.DownloadCompletedTitle, download.CurrentProgressTitle);
            Assert.Equal(2, server.Requests.Count(request => request.StartsWith("GET")));
        }

        [Fact]
        public void TheDownloadVerbRefusesTheCoreImageOfServer2016()
        {
            Start("download", "-t", "Core", "-w", "Server2016");

            Assert.Equal(Resources.Server2016NotSupported, Assert.Throws<Exception>(() => new DownloadViewModel()).Message);
        }

        /// <summary>
        /// The work under the main menu's Save and Load (their file dialogs need the Windows
        /// desktop): the configuration queried from a cluster of two hosts, saved and then
        /// changed, loads back from the saved file with its VM names, resources, networks and
        /// their switches, also when the file writes the host names in another case.
        /// </summary>
        [Fact]
        public async Task ASavedConfigurationLoadsBackWithItsVmNamesResourcesAndNetworks()
        {
            var hosts = new[] { "localhost", "127.0.0.1" };
            foreach (var host in hosts)
                _estate.AddHost(host);
            Estate.Current.AddCluster("hvcluster", string.Empty, hosts);
            Start("deploy", "-f", WriteHostFile(WizardControllerTests.ConfigurationXml(hosts), hosts[0], "HvsanDeployment"),
                "-p", "Dcs-Pa55", "-d", "Guest-Pa55", "-c", "hvadmin", "Host-Pa55");
            await QueryAsync();
            var configuration = Cluster.GetInstance().Configuration;
            string Shown() => string.Join("; ", configuration.Hypervisors.Select(h => h.Id + " " + h.ComputerName)
                .Append($"{configuration.CpuCount} {configuration.RamSizeMb} {configuration.DiskMaxSizeBytes}")
                .Concat(configuration.Networks.Select(n => $"{n.Name} {n.NetworkType} {n.UseDhcp} {n.Network}/{n.Cidr} {n.DefaultGateway}"))
                .Concat(configuration.NetworkBindings.Select(b => $"{b.HypervisorId} {b.NetworkName} {configuration.VirtualSwitches.Single(s => s.Id == b.VirtualSwitchId).Name}"))
                .OrderBy(line => line, StringComparer.Ordinal));
            var saved = Shown();
            var file = Path.Combine(_folder, "saved.xml");

            ((IGuestOsConfiguration<EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate.HypervXmlConfigurationTemplate>)configuration).SaveToXmlTemplate(file);
            configuration.CpuCount = 1;
            configuration.RamSizeMb = 1024;
            foreach (var host in configuration.Hypervisors)
                host.ComputerName = "EVX-Z";
            configuration.Networks = Array.Empty<NetworkConfiguration>();
            configuration.NetworkBindings = Array.Empty<NetworkBinding>();
            await Cluster.GetInstance().LoadXmlConfiguration(file).WaitAsync(Timeout);

            Assert.Equal(saved, Shown());
            Assert.All(new[] { "localhost EVX-localhost", "4 16384 107374182400", "target1 Target False 127.60.0.0/24", "127.0.0.1 mirror1 vswitch2" },
                part => Assert.Contains(part, saved));

            // Host names written in another case load as the hypervisors they name.
            var validated = configuration.Validate().Select(result => result.ToString()).ToArray();
            var upper = XDocument.Load(file);
            foreach (var attribute in upper.Descendants().Attributes().Where(a => a.Name == "Host" || a.Name == "HostName"))
                attribute.Value = attribute.Value.ToUpperInvariant();
            var upperFile = Path.Combine(_folder, "upper.xml");
            upper.Save(upperFile);
            await Cluster.GetInstance().LoadXmlConfiguration(upperFile).WaitAsync(Timeout);
            Assert.Equal(validated, configuration.Validate().Select(result => result.ToString()));
            Assert.All(configuration.VirtualSwitches, s => Assert.Contains(configuration.Hypervisors, h => h.Id == s.HypervisorId));
            Assert.Equal(saved, Shown());

            // Each load reads its own file: a second file loads, and a file too old is refused.
            string Variant(string name, string cpu, string vmName, string version)
            {
                var document = XDocument.Load(file);
                document.Root.Element("VM").SetAttributeValue("CPU", cpu);
                document.Descendants().First(element => element.Attribute("VmName") != null).SetAttributeValue("VmName", vmName);
                document.Root.SetAttributeValue("Version", version);
                var path = Path.Combine(_folder, name);
                document.Save(path);
                return path;
            }
            var version = XDocument.Load(file).Root.Attribute("Version").Value;
            await Cluster.GetInstance().LoadXmlConfiguration(Variant("second.xml", "3", "SL-EVX-EAST", version)).WaitAsync(Timeout);
            Assert.Equal(3, configuration.CpuCount);
            Assert.Contains(configuration.Hypervisors, host => host.ComputerName == "SL-EVX-EAST");
            var refused = await Assert.ThrowsAnyAsync<Exception>(() => Cluster.GetInstance().LoadXmlConfiguration(Variant("old.xml", "2", "EVX-OLD", "1.0.1")).WaitAsync(Timeout));
            Assert.Contains("version 1.0.1 is no longer supported", refused.Message);
        }
    }
}
