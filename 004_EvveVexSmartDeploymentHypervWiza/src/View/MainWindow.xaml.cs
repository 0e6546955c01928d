/*
 * Runs the Hyper-V guest OS wizard from its main window: on load it fills the shared Cluster and
 * Wizard instances by picking a scenario, a Windows version and OS type, a data source and a
 * login, then copies application settings into the configuration. It then shows either the update
 * layout or the configuration section layout, downloads installation files, and in non-interactive
 * mode starts deployment at once. The steps must run in this order, because each one reads what
 * the steps before it stored on Cluster. Closing the window tears down the engine and ends the
 * process. The window also serves as the dialog and message box service, forwarding calls to
 * WizardController or MessageBox with itself as owner.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Shell;
using EvveVex.Integrations.Common.Core;
using EvveVex.SmartDeployment.Actions.GuestOs;
using EvveVex.SmartDeployment.Clients.Common;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Extensions.Controllers;
using EvveVex.SmartDeployment.HypervWizard.Helper;
using EvveVex.SmartDeployment.HypervWizard.Model;
using EvveVex.SmartDeployment.HypervWizard.Properties;
using EvveVex.SmartDeployment.HypervWizard.ViewModel;
using EvveVex.SmartDeployment.HypervWizard.ViewModel.Template;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.GuestOs;
using EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate;
using EvveVex.SmartDeployment.Templates.Helpers;
using EvveVex.SmartDeployment.Templates.Update;
using EvveVex.SmartDeployment.Telemetry.Common;
using EvveVex.SmartDeployment.Telemetry.Common.Clients;

namespace EvveVex.SmartDeployment.HypervWizard.View
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IDialogService, IMessageBoxService
    {
        
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Yields null when DataContext is unset or is not a MainViewModel, so callers either guard
        /// it or, as Window_Loaded does, throw.
        /// </summary>
        private MainViewModel MainWindowDataContext => DataContext as MainViewModel;

        /// <summary>
        /// Async void event handler, so the awaits below run on the UI thread and the window stays
        /// responsive while pages and downloads are pending.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The whole loading sequence needs the view model, so a missing or wrong DataContext
            // stops it here with an ArgumentNullException.
            var mainViewModel = MainWindowDataContext ?? throw new ArgumentNullException("mainViewModel");

            // Wired before any selection page is shown, so the view model can close the window or
            // raise dialogs and message boxes through it at any later step.
            mainViewModel.CloseAction      = Close;
            
            mainViewModel.DialogService    = this;
            mainViewModel.MessageBoxService= this;
            
            // Scenario goes first: the version step reads Cluster's Scenario in the DefaultUI
            // case, and the branches below choose their path by it.
            SelectHypervGuestOsConfigurationScenario();
            SelectHypervGuestOsConfigurationWindowsVersion();
            
            

            // The download-only scenario disables the UI, awaits the download page, closes the
            // window and returns, so Cluster.Initialize and every later step are skipped.
            if (Cluster.GetInstance().Scenario == HypervGuestOsConfigurationScenario.DownloadInstallationMedia)
            {
                MainWindowDataContext.UiEnabled = false;
                
                await WizardController.GetInstance().ShowPageAsync(this, WizardPage.DownloadWindow, null);
                this.Close();
                return;
            }
            
            // Awaited before either branch builds its controller or view models.
            await Cluster.GetInstance().Initialize();
            
            
            if (Cluster.GetInstance().Scenario == HypervGuestOsConfigurationScenario.Update)
            {
                // The controller wraps the wizard's engine controller; its configuration is filled
                // first so the view model is built on finished settings.
                var ctrl = new UpdateTemplateController(WizardController.GetInstance().EngineController);
                LoadSettingsForUpdateTemplate(ctrl);
                // TestConnectionEnabled is false only for UnattendedUpdate; every other wizard
                // type reaching this branch gets it enabled.
                mainViewModel.UpdateViewModel = new UpdateTemplateViewModel(ctrl, MainWindowDataContext)
                {
                    MessageBoxService = this,
                    DialogService     = this,
                    TestConnectionEnabled = Wizard.GetInstance().WizardType!=WizardType.UnattendedUpdate
                };

                // Finish marks the deployment Finished on Cluster; Stop closes the window, but
                // only in unattended update.
                mainViewModel.UpdateViewModel.OnUpdateFinish += UpdateViewModel_OnUpdateFinish;
                mainViewModel.UpdateViewModel.OnUpdateStop += UpdateViewModel_OnUpdateStop;
                
                __MainView.Content = new Layout.UpdateTemplateLayout()
                {
                    DataContext = mainViewModel.UpdateViewModel
                };
                
                
            }
            else
            {
                // Template settings need the scenario, version and OS type chosen above; the data
                // source must be chosen before LoginToEnvironment, which switches on it; inventory
                // settings run after login and touch whatever hypervisor entries the configuration
                // holds at that point.
                LoadSettingsForHypervGuestOsTemplate();

                SelectHypervGuestOsConfigurationDataSourceType();
                LoginToEnvironment();
                LoadSettingsForInventory();
                
                // LoadTemplate has already been served from its command arguments by the steps
                // above, so it is turned into DefaultUI for everything that reads the wizard type
                // from here on.
                if(Wizard.GetInstance().WizardType == WizardType.LoadTemplate)
                    Wizard.GetInstance().WizardType = WizardType.DefaultUI;

                // The section view model receives this window for both of its constructor
                // arguments.
                var vm = new DeploymentConfigurationSectionViewModel(this, this);
                __MainView.Content = new Layout.ConfigurationSectionLayout()
                {
                    DataContext = vm
                };

                Tools.WriteTelemetryLog("Default configuration generated");
            }

            // Runs for both the update and the configuration branch, and finishes before any
            // automatic deployment starts.
            await mainViewModel.DownloadInstallationFilesAsync();
            
            // Without a human user the deploy command runs right after the downloads with no
            // further input; interactive users start it themselves.
            if (!App.IsHumanInteractiveMode)
            {
                await mainViewModel.DeployCommand.ExecuteAsync(null);
            }
        }

        /// <summary>
        /// Only an unattended update closes the window when the update stops; in interactive mode
        /// it stays open.
        /// </summary>
        private void UpdateViewModel_OnUpdateStop(object sender, EventArgs e)
        {
            if (Wizard.GetInstance().WizardType == WizardType.UnattendedUpdate)
            {
                Close();
            }
        }

        /// <summary>
        /// Window_Closing compares DeploymentState with InProgress, so Finished no longer counts as
        /// a running deployment there.
        /// </summary>
        private void UpdateViewModel_OnUpdateFinish(object sender, EventArgs e)
        {
            Cluster.GetInstance().DeploymentState = DeploymentStateEnum.Finished;
        }


        /// <summary>
        /// Shows the login page that fits the chosen data source, then copies the resulting
        /// LoggedInInfo to the view model; any data source type other than the two cases throws
        /// InvalidEnumArgumentException.
        /// </summary>
        private void LoginToEnvironment()
        {
            switch (Cluster.GetInstance().Configuration.DataSourceType)
            {
                case HypervGuestOsConfigurationDataSourceType.BunchOfHosts:
                {
                    WizardController.GetInstance().ShowPage(this, WizardPage.BunchOfHostsWindow, null);
                    break;
                }
                case HypervGuestOsConfigurationDataSourceType.Cluster:
                {
                    WizardController.GetInstance().ShowPage(this, WizardPage.LoginWindow, null);
                    break;
                }
                default: throw new InvalidEnumArgumentException();
            }

            if (MainWindowDataContext != null)
                MainWindowDataContext.LoggedInInfo = Cluster.GetInstance().LoggedInInfo;
        }
        /// <summary>
        /// DefaultUI asks the user through a selection page with four scenarios; unattended deploy
        /// and LoadTemplate take the scenario from their command arguments; unattended update and
        /// download fix it. Wizard types not listed leave Scenario as it was.
        /// </summary>
        private void SelectHypervGuestOsConfigurationScenario()
        {
            switch (Wizard.GetInstance().WizardType)
            {
                case WizardType.DefaultUI:
                {
                    // Each option carries its enum value as an int, so the selection can be cast
                    // straight back to the enum below.
                    var optionArray =  new SelectionOptionViewModel[]
                    {
                       
                        new SelectionOptionViewModel((int)HypervGuestOsConfigurationScenario.Deployment,Properties.Resources.SelectScenarioDeployment),
                        new SelectionOptionViewModel((int)HypervGuestOsConfigurationScenario.Scalability,Properties.Resources.SelectScenarioScalability),
                        new SelectionOptionViewModel((int)HypervGuestOsConfigurationScenario.Update,Properties.Resources.SelectScenarioUpdate),
                        new SelectionOptionViewModel( (int)HypervGuestOsConfigurationScenario.DownloadInstallationMedia,Properties.Resources.DownloadDisplayName),
                    };
                    var vm  = new SelectionViewModel(Properties.Resources.SelectScenarioDisplayName,
                                                     Properties.Resources.SelectScenarioDescription,
                                                     optionArray);
                    // Any result other than true, including null, requests closing; the method
                    // still goes on to the assignment below.
                    bool? dr = WizardController.GetInstance().ShowPage(this, WizardPage.SelectionWindow, vm);
                    if (dr != true)
                        Close();
                    // E.g. picking the Update entry returns
                    // (int)HypervGuestOsConfigurationScenario.Update, and the cast restores
                    // HypervGuestOsConfigurationScenario.Update.
                    Cluster.GetInstance().Scenario =(HypervGuestOsConfigurationScenario) vm.SelectedOption;
                    break;
                }
                case WizardType.UnattendedDeployAdd:
                case WizardType.LoadTemplate:
                    {
                        // Both wizard types share the UnattendedDeployAdd argument type; any other
                        // CommandParameters type makes this cast throw InvalidCastException.
                        var args = (UnattendedDeployAdd) Wizard.GetInstance().CommandParameters;
                        Cluster.GetInstance().Scenario = args.Scenario;
                       
                        break;
                    }
                case WizardType.UnattendedUpdate:
                {
                    Cluster.GetInstance().Scenario = HypervGuestOsConfigurationScenario.Update;
                    break;
                }
                case WizardType.UnattendedDownload:
                {
                    Cluster.GetInstance().Scenario = HypervGuestOsConfigurationScenario.DownloadInstallationMedia;
                    break;
                }
                
            }

            // Logs the chosen scenario by its enum name.
            Tools.WriteTelemetryLog("Scenario selected", new TmyEventParam{Name= "Template",Value = Cluster.GetInstance().Scenario.ToString()});
        }
        /// <summary>
        /// Sets Windows version and OS type from a user page in DefaultUI, or from command
        /// arguments for unattended deploy and LoadTemplate. Unattended update and download, and
        /// any unlisted type, leave both values untouched.
        /// </summary>
        private void SelectHypervGuestOsConfigurationWindowsVersion()
        {
            switch (Wizard.GetInstance().WizardType)
            {
                case WizardType.UnattendedUpdate:
                case WizardType.UnattendedDownload:
                    
                    break;
                case WizardType.DefaultUI:
                {
                    var scenario = Cluster.GetInstance().Scenario;
                    // In DefaultUI only Deployment, Scalability and DownloadInstallationMedia ask
                    // for a version, so the Update scenario leaves this step without a page.
                    if (scenario != HypervGuestOsConfigurationScenario.Deployment
                        && scenario != HypervGuestOsConfigurationScenario.Scalability
                        && scenario != HypervGuestOsConfigurationScenario.DownloadInstallationMedia)
                        break;

                    // Versions are listed newest first, each labelled by its enum description
                    // attribute and carrying its enum value as an int.
                    var versions = new[]
                    {
                        new SelectWinOptionViewModel((int)KnownWindowsVersion._2025,
                            EnumAttributes.GetDescription(
                                KnownWindowsVersion._2025)),
                        new SelectWinOptionViewModel((int)KnownWindowsVersion._2022,
                            EnumAttributes.GetDescription(
                                KnownWindowsVersion._2022)),
                        new SelectWinOptionViewModel((int)KnownWindowsVersion._2019,
                            EnumAttributes.GetDescription(
                                KnownWindowsVersion._2019)),
                        new SelectWinOptionViewModel((int)KnownWindowsVersion._2016,
                            EnumAttributes.GetDescription(
                                KnownWindowsVersion._2016)),
                    };
                    var type  = new[]
                    {
                        new SelectWinOptionViewModel((int)OperatingSystemType.Windows,
                            EnumAttributes.GetDescription(
                                OperatingSystemType.Windows)),
                        new SelectWinOptionViewModel((int)OperatingSystemType.Core,
                            EnumAttributes.GetDescription(
                                OperatingSystemType.Core))
                    };

                    var vm  = new SelectWinVersionViewModel(Properties.Resources.SelectWinVersionDisplayName,
                        Properties.Resources.SelectWinVersionDescription,
                        versions, type);
                    var dr = WizardController.GetInstance().ShowPage(this, WizardPage.SelectWinVersionWindow, vm);
                    if (dr != true)
                        Close();

                    // Both selections are ints built from the enums above and are cast back the
                    // same way.
                    Cluster.GetInstance().WinType = (OperatingSystemType)vm.SelectedOSType;
                    Cluster.GetInstance().WindowsVersion = (KnownWindowsVersion) vm.SelectedOption;

                    break;
                }
                case WizardType.UnattendedDeployAdd:
                case WizardType.LoadTemplate:
                    {
                        var args = (UnattendedDeployAdd) Wizard.GetInstance().CommandParameters;
                        Cluster.GetInstance().WindowsVersion = args.WindowsVersion;
                        Cluster.GetInstance().WinType = args.WinType;
                        
                        break;
                    }
                
            }

           
        }
        /// <summary>
        /// The default label is listed first but still matches only wizard types other than the two
        /// cases below; those types get a page asking for a cluster or a set of individual hosts.
        /// </summary>
        private void SelectHypervGuestOsConfigurationDataSourceType()
        {
            switch (Wizard.GetInstance().WizardType)
            {
                default:
                {
                    var optionArray = new SelectionOptionViewModel[]
                    {
                        new SelectionOptionViewModel((int)HypervGuestOsConfigurationDataSourceType.Cluster, Properties.Resources.ConnectionTypeCluster),
                        new SelectionOptionViewModel((int)HypervGuestOsConfigurationDataSourceType.BunchOfHosts, Properties.Resources.ConnectionTypeBunchOfHosts),
                    };
                    var vm         = new SelectionViewModel(Properties.Resources.ConnectionTypeDisplayName,
                                                            Properties.Resources.ConnectionTypeDescription,
                                                            optionArray);
                    bool? dr = WizardController.GetInstance().ShowPage(this, WizardPage.SelectionWindow, vm);
                    if (dr != true)
                        Close();
                    // LoginToEnvironment switches on this value, so it must be set before login.
                    Cluster.GetInstance().Configuration.DataSourceType =(HypervGuestOsConfigurationDataSourceType) vm.SelectedOption;
                    break;
                }
                case WizardType.UnattendedDeployAdd:
                case WizardType.LoadTemplate:
                {
                    var args = (UnattendedDeployAdd) Wizard.GetInstance().CommandParameters;
                    Cluster.GetInstance().Configuration.DataSourceType = args.DataSourceType;
                    break;
                }
                
            }

            Tools.WriteTelemetryLog("Configuration selected", new TmyEventParam{Name= "Template",Value = Cluster.GetInstance().Configuration.DataSourceType.ToString()});
        }
        /// <summary>
        /// Copies settings into Cluster's configuration: it picks the ISO by version and OS type,
        /// converts sizes, and generates a password for Deployment. Unattended deploy then takes
        /// passwords and XML path from its arguments; LoadTemplate takes only the XML path.
        /// </summary>
        private void LoadSettingsForHypervGuestOsTemplate()
        {
            IHypervGuestOsConfiguration config                       = Cluster.GetInstance().Configuration;
            config.UploadTmyData                                     = Settings.Default.UploadTmyData;
            config.Prefix                                            = Settings.Default.Prefix;
             var verType = Cluster.GetInstance().WindowsVersion;
             var osType = Cluster.GetInstance().WinType;
             // E.g. _2022 with Core selects InstallationMediaCore2022; _2016, or any version
             // without its own entry, falls back to the general InstallationMediaCore or
             // InstallationMedia setting.
             string isoPath = verType switch
             {
                 KnownWindowsVersion._2019 => osType == OperatingSystemType.Core ? Settings.Default.InstallationMediaCore2019 : Settings.Default.InstallationMedia2019,
                 KnownWindowsVersion._2022 => osType == OperatingSystemType.Core ? Settings.Default.InstallationMediaCore2022 : Settings.Default.InstallationMedia2022,
                 KnownWindowsVersion._2025 => osType == OperatingSystemType.Core ? Settings.Default.InstallationMediaCore2025 : Settings.Default.InstallationMedia2025,
                 _ => osType == OperatingSystemType.Core ? Settings.Default.InstallationMediaCore : Settings.Default.InstallationMedia
             };
             // GetFullPath resolves a relative setting against the current directory and throws on
             // a null, empty or malformed path.
             config.SysprepIsoPath = Path.GetFullPath(isoPath);
             
            config.WindowsVersion                                    = Cluster.GetInstance().WindowsVersion;
            config.SysprepImageName                                  = Settings.Default.DefaultImageName;
            config.CpuCount                                          = Settings.Default.CpuCount;
            config.PreferredCpuCount                                 = Settings.Default.PreferredCpuCount;
            // Multiplied by 1024 to fill a megabyte field, e.g. a setting of 8 gives 8192.
            config.RamSizeMb                                         = Settings.Default.RamSize              * 1024;
            config.PreferredRamSize                                  = Settings.Default.PreferredRamSize;
            // Multiplied by 1024 three times in the setting's own type, e.g. 100 gives
            // 107374182400 bytes.
            config.DiskMaxSizeBytes                                  = Settings.Default.DiskSize             * 1024 * 1024 * 1024;
            config.PreferredDiskSize                                 = Settings.Default.PreferredDiskSize;
            // Uses the local machine's time zone rather than a setting.
            config.TimeZoneId                                        = TimeZoneInfo.Local.Id;
            config.LanguagePackTag                                   = Settings.Default.LanguagePackTag;
            config.AdministratorName                                 = Settings.Default.AdministratorName;
            config.LicenseKey                                        = Settings.Default.LicenseKey;
            config.MirrorBandwidthWeight                             = Settings.Default.MirrorBandwidthWeight;
            config.TargetBandwidthWeight                             = Settings.Default.TargetBandwidthWeight;
            config.SmpInstallerPath                                  = Path.GetFullPath(Settings.Default.SmpInstallerPackage);
            config.EnableMpio                                        = Settings.Default.EnableMpio;
            config.WikInstallerPath                                  = Path.GetFullPath(Settings.Default.WikInstallerPackage);
            config.AutoCreatePool                                    = Settings.Default.AutoCreatePool;
            config.PinVmInitiatorIqn                                 = Settings.Default.PinVmInitiatorIqn;
            config.PinHostInitiatorIqn                               = Settings.Default.PinHostInitiatorIqn;
            config.LogFolder                                         = Settings.Default.LogFolder;
            string password;
            string pwMessage;
            // Only the Deployment scenario generates a password, retrying until
            // Validator.CheckPassword accepts one. The same value becomes both the administrator
            // and the DCS admin password, each as its own SecureString.
            if (Cluster.GetInstance().Scenario == HypervGuestOsConfigurationScenario.Deployment)
            {
                do
                    password = Integrations.Common.Core.Helper.GeneratePassword();
                while (!Validator.CheckPassword(password, out pwMessage));
                config.AdministratorPassword                         = password.ToSecureString();
                config.DcsAdminPassword                              = password.ToSecureString();
                // The cast throws InvalidCastException if the configuration does not implement the
                // deployment interface.
                IHypervGuestOsDeploymentConfiguration deploymentConfig = (IHypervGuestOsDeploymentConfiguration) config;
                deploymentConfig.CreateVirtualDisk                   = Settings.Default.CreateVirtualDisk;
                deploymentConfig.FormatVirtualDisk                   = Settings.Default.FormatVirtualDisk;
                deploymentConfig.VirtualDiskName                     = Settings.Default.VirtualDiskName;
                deploymentConfig.VirtualDiskSize = Settings.Default.VirtualDiskSizeGB;
            }
            // Unattended deploy replaces the generated passwords with the ones from its arguments;
            // other wizard types keep whatever the block above set.
            switch (Wizard.GetInstance().WizardType)
            {
                case WizardType.UnattendedDeployAdd:
                {
                    var args                          = (UnattendedDeployAdd) Wizard.GetInstance().CommandParameters;
                    config.AdministratorPassword      = args.AdministratorPassword;
                    config.DcsAdminPassword           = args.DcsAdminPassword;
                    config.XmlConfigurationPath       = args.XmlConfigurationPath;
                    break;
                }
                case WizardType.LoadTemplate:
                {
                    var args                          = (UnattendedDeployAdd) Wizard.GetInstance().CommandParameters;
                    config.XmlConfigurationPath       = args.XmlConfigurationPath;
                    break;
                }
                
            }
        }
        /// <summary>
        /// Interactive updates ignore product type and use a host delay of 0 and a virtual disk
        /// delay of 300. Unattended updates instead take both delays and the first server from
        /// their command arguments.
        /// </summary>
        private void LoadSettingsForUpdateTemplate(UpdateTemplateController ctrl)
        {
            ctrl.Configuration.IgnoreProductType                     = true;
            ctrl.Configuration.UploadTmyData                         = Settings.Default.UploadTmyData;
            ctrl.Configuration.WaitHostsDelay                        = 0;
            ctrl.Configuration.WaitVirtualDisksDelay                 = 300;

            if (Wizard.GetInstance().WizardType == WizardType.UnattendedUpdate)
            {
                ctrl.Configuration.WaitHostsDelay                    = Settings.Default.WaitHostsDelay;
                ctrl.Configuration.WaitVirtualDisksDelay             = Settings.Default.WaitVirtualDisksDelay;
                // Argument delays are cast to int and are the values left in place; the initial
                // server is built from the given host name and credential.
                var args                                             = (UnattendedUpdate) Wizard.GetInstance().CommandParameters;
                ctrl.Configuration.WaitHostsDelay                    = (int)args.WaitHostsDelay;
                ctrl.Configuration.WaitVirtualDisksDelay             = (int)args.WaitVirtualDisksDelay;
                ctrl.Configuration.InitialServer                     = new StorableConnectionData
                {
                    Host       = args.HostName,
                    Credential = args.Credential,
                };
            }
        }
        /// <summary>
        /// Every hypervisor entry gets the HostDatastore setting as its VM directory; an entry that
        /// is not a HypervHostConfiguration makes Cast throw InvalidCastException.
        /// </summary>
        private void LoadSettingsForInventory()
        {

            foreach (var hypervHostConfiguration in Cluster.GetInstance().Configuration.Hypervisors.Cast<HypervHostConfiguration>())
            {
                hypervHostConfiguration.VirtualMachineDirectory = Settings.Default.HostDatastore;
            }
        }
        /// <summary>
        /// Without a user, closing is refused while a download runs outside an active deployment.
        /// With a user, a running engine step needs confirmation before its threads are aborted.
        /// After that the engine is exited and disposed, the downloader cancelled, and the process
        /// ended.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Log.Write($"{nameof(Window_Closing)}. IsHumanInteractiveMode:{App.IsHumanInteractiveMode}, DownloadInProgress:{MainWindowDataContext.DownloadInProgress}, DeploymentState:{Cluster.GetInstance().DeploymentState}");
            if (!App.IsHumanInteractiveMode)
            {
                // E.g. a download running with state Finished cancels the close; with state
                // InProgress the close goes ahead.
                if ( MainWindowDataContext.DownloadInProgress && Cluster.GetInstance().DeploymentState != DeploymentStateEnum.InProgress)
                {
                    e.Cancel = true;
                    Log.Write($"{nameof(Window_Closing)}. Canceling");
                    return;
                }
            }
            else
            {
                // Short-circuit evaluation shows the warning only while an engine step runs;
                // answering No cancels the close and leaves the engine untouched.
                if (WizardController.GetInstance().EngineController.IsStepRunning &&
                    MessageBox.Show(this,
                                    Properties.Resources.DeploymentAbortNotification,
                                    Properties.Resources.CaptionWarning,
                                    MessageBoxButton.YesNo,
                                    MessageBoxImage.Exclamation) == MessageBoxResult.No)
                {
                    if (e != null)
                        e.Cancel = true;
                    return;
                }

                WizardController.GetInstance().EngineController.Engine.AbortActionThreads();
            }

            // Exit errors are swallowed so that disposing the engine, cancelling the download and
            // ending the process still happen.
            try
            {
                Log.Write($"{nameof(Window_Closing)} EngineController.Exit()");
                WizardController.GetInstance().EngineController.Exit();
            }
            catch
            {
                //Ignore
            }
            finally
            {
                WizardController.GetInstance().EngineController.Engine.Dispose();
            }

            MainWindowDataContext?.Downloader?.Cancel();
            Log.Write($"{nameof(Window_Closing)}. Exit()");
            // Ends the whole process with exit code -1 on every path that reaches here, so normal
            // window shutdown never takes over.
            Environment.Exit(-1);
        }

        /// <summary>
        /// Explicit interface members forward to WizardController with this window as owner; the
        /// page's dialog result is discarded.
        /// </summary>
        void IDialogService.ShowDialog(WizardPage page)
        {
            WizardController.GetInstance().ShowPage(this, page, null);
        }

        void IDialogService.ShowDialog(WizardPage page, object dataContext)
        {
            WizardController.GetInstance().ShowPage(this, page, dataContext);
        }

        /// <summary>
        /// Passing this window as owner ties the message box to it.
        /// </summary>
        MessageBoxResult IMessageBoxService.Show(string message, string caption)
        {
            return MessageBox.Show(this, message, caption);
        }
        
        MessageBoxResult IMessageBoxService.Show(string message, string caption,MessageBoxButton button, MessageBoxImage image)
        {
            return MessageBox.Show(this, message, caption,button,image);
        }

        /// <summary>
        /// Async variants await the page so callers can continue once it has been dismissed.
        /// </summary>
        async Task IDialogService.ShowDialogAsync(WizardPage page)
        {
            await WizardController.GetInstance().ShowPageAsync(this, page, null);
        }

        async Task IDialogService.ShowDialogAsync(WizardPage page, object dataContext)
        {
            await WizardController.GetInstance().ShowPageAsync(this, page, dataContext);
        }
    }
}
