/*
 * Drives the main wizard window: it fetches installation files, runs a deployment or an update,
 * and saves and loads XML templates, all against the shared Cluster singleton.
 * DownloadInstallationFilesAsync picks the file set by scenario and sends each file through
 * DownloadFileAsync, which publishes title and progress through bound properties and records a
 * failure in _downloadException. Deploy reads that recorded failure and DownloadInProgress before
 * going on, so a running or failed download holds back deployment until it finishes or is retried.
 * Cluster's DeploymentStateChanged event drives the deploy button caption. The static Get…ForTmy
 * helpers snapshot configuration sections as named TmyEventParam lists, and CompareSectionParams
 * turns two such snapshots into per-parameter changed flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using EvveVex.Integrations.Common.Core;
using EvveVex.SmartDeployment.Actions.GuestOs;
using EvveVex.SmartDeployment.Clients.Common.WpfHelper;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Extensions.Downloader;
using EvveVex.SmartDeployment.HypervWizard.Helper;
using EvveVex.SmartDeployment.HypervWizard.Model;
using EvveVex.SmartDeployment.HypervWizard.Properties;
using EvveVex.SmartDeployment.HypervWizard.ViewModel.Template;
using EvveVex.SmartDeployment.Telemetry.Common;
using EvveVex.SmartDeployment.Telemetry.Common.Clients;
using EvveVex.SmartDeployment.Templates.GuestOs;
using EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate;
using DownloaderResources = EvveVex.SmartDeployment.Extensions.Properties.Resources;

namespace EvveVex.SmartDeployment.HypervWizard.ViewModel
{
    public class MainViewModel : MainWindowViewModel
    {
        /// <summary>
        /// Invoked to close the window, both by the exit command and by Deploy once deployment is
        /// finished or cannot go on; it must be assigned before those paths run.
        /// </summary>
        public Action CloseAction { get; set; }
        public IDialogService DialogService { get; set; }
        public IMessageBoxService MessageBoxService { get; set; }
        public RelayCommand OpenAboutCommand { get; set; }
        public RelayCommand ExitApplicationCommand { get; set; }
        public RelayCommand SaveXmlTemplateCommand { get; set; }
        public RelayAsyncCommand LoadXmlTemplateCommand { get; set; }
        public RelayCommand OpenHelpCommand { get; set; }
        public RelayAsyncCommand DeployCommand { get; set; }
        public UpdateTemplateViewModel UpdateViewModel { get; set; }

        /// <summary>
        /// Holds the service for the file currently being fetched and is cleared in
        /// DownloadFileAsync's finally block, so it is null whenever no download is running.
        /// </summary>
        private IDownloadService _downloader;
        private string _downloadTitle;
        private double _downloadProgressValue;
        private bool _downloadInProgress;
        /// <summary>
        /// Last download failure: DownloadFileAsync resets it at the start of each file, and both
        /// its catch block and the completion handler can set it; Deploy reads it to offer a retry
        /// or to close.
        /// </summary>
        private Exception _downloadException;
        private string _loggedInInfo;
        private string _deployButtonCaption;

        /// <summary>
        /// Parameter names shared by the snapshot builders and CompareSectionParams, so the names
        /// produced and the switch cases that compare them stay identical.
        /// </summary>
        private const string HYPERVISORS_COMPUTER_NAME = "Hypervisors_ComputerName";
        private const string HYPERVISORS = "Hypervisors";

        /// <summary>
        /// Maps each deployment state to its button caption; the handler below uses the indexer, so
        /// a state missing from this map would throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<DeploymentStateEnum, string> DeployStateCaptionMap =
            new Dictionary<DeploymentStateEnum, string>
            {
                {DeploymentStateEnum.FirstTry, Resources.DeploymentStateButtonFirstTry},
                {DeploymentStateEnum.InProgress, Resources.DeploymentStateButtonInProgress},
                {DeploymentStateEnum.Finished, Resources.DeploymentStateButtonFinished}
            };

        /// <summary>
        /// Exposes the active download service; callers get null between downloads.
        /// </summary>
        public IDownloadService Downloader => _downloader;

        public MainViewModel()
        {
            Initialize();
        }

        /// <summary>
        /// Field defaults are set first, then commands are built, and only then is the deployment
        /// state assigned.
        /// </summary>
        private void Initialize()
        {
            SetValues();
            OpenAboutCommand = new RelayCommand(OpenAbout);
            ExitApplicationCommand = new RelayCommand(ExitApplication);
            SaveXmlTemplateCommand = new RelayCommand(SaveXmlTemplate);
            LoadXmlTemplateCommand = new RelayAsyncCommand(LoadXmlTemplate);
            OpenHelpCommand = new RelayCommand(OpenHelp);
            DeployCommand = new RelayAsyncCommand(Deploy);
            // The handler is attached before the state is set, so a change event raised by the
            // assignment reaches it and fills DeployButtonCaption.
            Cluster.GetInstance().DeploymentStateChanged += MainViewModel_DeploymentStateChanged;
            Cluster.GetInstance().DeploymentState = DeploymentStateEnum.FirstTry;
        }

        private void MainViewModel_DeploymentStateChanged(DeploymentStateEnum state)
        {
            DeployButtonCaption = DeployStateCaptionMap[state];
        }

        /// <summary>
        /// Writes the fields directly rather than through the properties, so no change
        /// notifications are raised during construction.
        /// </summary>
        private void SetValues()
        {
            _loggedInInfo = Resources.StatusReady;
            _downloadTitle = string.Empty;
            _downloadProgressValue = 0;
            _downloadInProgress = false;
        }

        #region Properties
        public string DownloadTitle
        {
            get => _downloadTitle;
            set { _downloadTitle = value; RaisePropertyChanged(nameof(DownloadTitle)); }
        }

        public double DownloadProgressValue
        {
            get => _downloadProgressValue;
            set { _downloadProgressValue = value; RaisePropertyChanged(nameof(DownloadProgressValue)); }
        }

        public bool DownloadInProgress
        {
            get => _downloadInProgress;
            set { _downloadInProgress = value; RaisePropertyChanged(nameof(DownloadInProgress)); }
        }

        public string LoggedInInfo
        {
            get => _loggedInInfo;
            set { _loggedInInfo = value; RaisePropertyChanged(nameof(LoggedInInfo)); }
        }

        public string DeployButtonCaption
        {
            get => _deployButtonCaption;
            set { _deployButtonCaption = value; RaisePropertyChanged(nameof(DeployButtonCaption)); }
        }
        #endregion

        #region Functions
        /// <summary>
        /// Fetches every file the current scenario needs, keeping DownloadInProgress true for the
        /// whole run so that Deploy refuses to start meanwhile.
        /// </summary>
        public async Task DownloadInstallationFilesAsync()
        {
            DownloadInProgress = true;

            try
            {
                bool retry;
                // Each pass restarts the whole file set; the first failure in a pass skips the
                // remaining files of that pass.
                do
                {
                    retry = false;

                    try
                    {
                        // An update scenario only needs the installer and its components; any
                        // other scenario needs the two installer packages plus the OS image that
                        // matches the configured Windows version and type.
                        if (Cluster.GetInstance().Scenario == HypervGuestOsConfigurationScenario.UpdateHvsan)
                        {
                            await DownloadHvsanInstallerAsync();
                            await DownloadHvsanComponentsAsync();
                        }
                        else
                        {
                            await DownloadSmpInstallerAsync();
                            await DownloadWikInstallerAsync();
                            await DownloadHvsanImageAsync(((IGuestOsConfiguration<HypervXmlConfigurationTemplate>)Cluster.GetInstance().Configuration).WindowsVersion,
                                Cluster.GetInstance().WinType);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A null InnerException concatenates as empty, leaving only a trailing
                        // space after the outer message.
                        var errorMessage = string.Format(DownloaderResources.DownloaderFailed, Environment.NewLine,
                                                        ex.Message + " " + ex.InnerException?.Message);
                        Log.Write(errorMessage);

                        // Outside human-interactive mode the question is never shown, so the loop
                        // ends after one failed pass and the exception is not rethrown; a failure
                        // that came from DownloadFileAsync stays in _downloadException for Deploy
                        // to see.
                        if (App.IsHumanInteractiveMode &&
                            MessageBoxService.Show(
                                errorMessage + Environment.NewLine + DownloaderResources.DownloaderRetry,
                                DownloadTitle, MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes)
                        {
                            retry = true;
                        }
                    }
                } while (retry);

            }
            finally
            {
                // Cleared even when an exception escapes, so Deploy is never locked out by a stale
                // flag.
                DownloadInProgress = false;
            }
        }

        private async Task DownloadHvsanInstallerAsync()
        {
            await DownloadFileAsync(
                DownloadManager.HvsanInstallerUrl, 
                Path.GetFullPath(Settings.Default.EvveVexServerInstallerPath), 
                DownloaderResources.DownloaderSSYInstallerTitle);
        }

        /// <summary>
        /// Saves every component URL next to the installer; each component fails on its own, so one
        /// bad URL is logged and skipped without stopping the rest or triggering the retry loop.
        /// </summary>
        private async Task DownloadHvsanComponentsAsync()
        {
            var destinationPath = Path.GetFullPath(Settings.Default.EvveVexServerInstallerPath);
            var installerDir = Path.GetDirectoryName(destinationPath);

            // A root path has no directory name, and then there is nowhere to place components, so
            // the method does nothing.
            if (installerDir == null)
            {
                return;
            }

            foreach (var url in DownloadManager.HvsanComponentsUrls)
            {
                try
                {
                    // Takes the text after the last slash as the local name, so a URL ending in
                    // /pkg/tool.msi is saved as tool.msi in the installer folder.
                    var fileName = Path.GetFileName(url);

                    if (fileName != null)
                    {
                        await DownloadFileAsync(
                            url, Path.Combine(installerDir, fileName), DownloaderResources.DownloaderSSYComponentsTitle);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write($"Failed to download SANsymphony component from {url}. {ex}");
                }
            }
        }

        /// <summary>
        /// Chooses URL and target file from version and edition; for example Server2022 with
        /// ServerCore selects the 2022 core image URL and InstallationMediaCore2022.
        /// </summary>
        private async Task DownloadHvsanImageAsync(KnownWindowsVersion isoVersion, OperatingSystemType winType)
        {
            string url;
            string saveAs;
            switch (isoVersion)
            {
                case KnownWindowsVersion.Server2019:
                    url = winType == OperatingSystemType.ServerCore ? DownloadManager.Hvsan2019CoreImageUrl : DownloadManager.Hvsan2019ImageUrl;
                    saveAs = winType == OperatingSystemType.ServerCore ? Settings.Default.InstallationMediaCore2019 : Settings.Default.InstallationMedia2019;
                    break;
                case KnownWindowsVersion.Server2022:
                    url = winType == OperatingSystemType.ServerCore ? DownloadManager.Hvsan2022CoreImageUrl : DownloadManager.Hvsan2022ImageUrl;
                    saveAs = winType == OperatingSystemType.ServerCore ? Settings.Default.InstallationMediaCore2022 : Settings.Default.InstallationMedia2022;
                    break;
                case KnownWindowsVersion.Server2025:
                    url = winType == OperatingSystemType.ServerCore ? DownloadManager.Hvsan2025CoreImageUrl : DownloadManager.Hvsan2025ImageUrl;
                    saveAs = winType == OperatingSystemType.ServerCore ? Settings.Default.InstallationMediaCore2025 : Settings.Default.InstallationMedia2025;
                    break;
                // Any other version falls back to the single full image; the core edition has no
                // image there, so that combination is logged and thrown, which the caller's retry
                // loop then reports.
                default:
                    if (winType == OperatingSystemType.ServerCore)
                    {
                        Log.LogError(Resources.Server2016NotSupported);
                        throw new Exception(Resources.Server2016NotSupported);
                    }

                    url = DownloadManager.HvsanImageUrl;
                    saveAs = Settings.Default.InstallationMedia;
                    break;
            }

            await DownloadFileAsync(
                url, Path.GetFullPath(saveAs), DownloaderResources.DownloaderSSYImageTitle);
        }

        private async Task DownloadSmpInstallerAsync()
        {
            await DownloadFileAsync(
                DownloadManager.SmpInstallerUrl, Path.GetFullPath(Settings.Default.SmpInstallerPackage),
                DownloaderResources.DownloaderSmpInstallerTitle);
        }

        private async Task DownloadWikInstallerAsync()
        {
            await DownloadFileAsync(
                DownloadManager.WikInstallerUrl, Path.GetFullPath(Settings.Default.WikInstallerPackage),
                DownloaderResources.DownloaderWikInstallerTitle);
        }

        /// <summary>
        /// Fetches one file while keeping title and progress current; on failure it records the
        /// exception and rethrows it after the service reference has been cleared.
        /// </summary>
        private async Task DownloadFileAsync(string downloadRemotePath, string downloadLocalPath, string caption)
        {
            DownloadTitle = DownloaderResources.DownloaderVerifying + " " + caption;
            DownloadProgressValue = 0;
            _downloadException = null;

            // With this setting on, an existing local file is kept as is; the reset above still
            // clears any earlier error and leaves progress at zero.
            if (Settings.Default.PreventDownloadIfLocalFileExists &&
                File.Exists(downloadLocalPath))
            {
                return;
            }

            try
            {
                _downloader = DownloadManager.Create(downloadRemotePath, downloadLocalPath);

                // When the remote file is not newer, nothing is fetched and the bar is jumped to
                // 100 so the step still appears complete.
                if (await _downloader.IsNewFileAsync())
                {
                    DownloadTitle = DownloaderResources.DownloaderDownloading + " " + caption;

                    var driveInfo = new DriveInfo(downloadLocalPath);
                    var driveSize = driveInfo.TotalFreeSpace;
                    var fileSize = await _downloader.GetFileSizeAsync();
                    // Free space equal to the file size also fails; for example 500 bytes free for
                    // a 500-byte file throws.
                    if (driveSize <= fileSize)
                    {
                        throw new IOException(DownloaderResources.DownloaderFailedNotEnoughSpace);
                    }

                    // Handlers are attached just before the transfer starts, so the completion
                    // handler can record an error that is raised only as an event.
                    _downloader.DownloadFileCompleted += DownloaderOnDownloadFileCompleted;
                    _downloader.ProgressChanged += DownloaderOnProgressChanged;
                    Log.Write("Start download " + downloadRemotePath + " to " + downloadLocalPath + ".");
                    await _downloader.DownloadFileAsync();
                }
                else
                {
                    DownloaderOnProgressChanged(new DownloadProgress { Progress = 100 });
                }
            }
            catch (Exception ex)
            {
                // re-throw exception after cleanup
                _downloadException = ex;
            }
            finally
            {
                _downloader = null;
            }
            // Covers both sources of failure: an exception caught above and one reported through
            // DownloaderOnDownloadFileCompleted during the awaited transfer.
            if (_downloadException != null)
            {
                throw _downloadException;
            }
        }

        private void DownloaderOnProgressChanged(DownloadProgress downloadProgress)
        {
            DownloadProgressValue = downloadProgress.Progress;
        }

        /// <summary>
        /// Logs the end of a transfer and, when an exception is passed in, keeps it so
        /// DownloadFileAsync throws it after the await returns.
        /// </summary>
        private void DownloaderOnDownloadFileCompleted(Exception exception)
        {
            var message = "Download is completed";
            if (exception != null)
            {
                message += string.Format(" with exception {0}", exception);
                _downloadException = exception;
            }
            Log.Write(message);
        }

        /// <summary>
        /// Deploy button handler: once the state is Finished the button only closes the window;
        /// otherwise it checks download state before starting an update or opening the deployment
        /// window.
        /// </summary>
        private async Task Deploy(object obj)
        {
            if (Cluster.GetInstance().DeploymentState == DeploymentStateEnum.Finished)
            {
                CloseAction();
                return;
            }

            // DeployInProgress is reset in the finally block on every exit path; LoadEnabled is
            // not restored here.
            DeployInProgress = true;
            LoadEnabled = false;
            try
            {
                Tools.WriteTelemetryLog("Deploy pressed");

                // Deploying during a download is refused with a notice, and the user must press
                // the button again afterwards.
                if (DownloadInProgress)
                {
                    MessageBoxService.Show(DownloaderResources.DownloaderWaitComplete, DownloadTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }
                // A recorded download failure blocks deployment: the default UI offers a full
                // re-download and then returns without deploying, while other wizard types close
                // the window.
                if (_downloadException != null)
                {
                    if (Wizard.GetInstance().WizardType == WizardType.DefaultUI)
                    {
                        string errorMessage =
                            string.Format(DownloaderResources.DownloaderFailed, Environment.NewLine,
                                _downloadException.Message + " " + _downloadException.InnerException?.Message);
                        if (MessageBoxService.Show(errorMessage + Environment.NewLine + DownloaderResources.DownloaderRetry,
                                DownloadTitle, MessageBoxButton.YesNo,
                                MessageBoxImage.Error) == MessageBoxResult.Yes)
                        {
                            await DownloadInstallationFilesAsync();
                        }
                        return;
                    }

                    CloseAction();
                    return;
                }

                // The update path runs only when an UpdateViewModel has been assigned; without one
                // the button does nothing in this scenario.
                if (Cluster.GetInstance().Scenario == HypervGuestOsConfigurationScenario.UpdateHvsan)
                {
                    if (UpdateViewModel != null)
                    {
                        var installerPath = Path.GetFullPath(Settings.Default.EvveVexServerInstallerPath);
                        // The installer must already be on disk at the configured path; when it is
                        // missing, the default UI shows an error and other wizard types close.
                        if (!File.Exists(installerPath))
                        {
                            var errorMessage = string.Format(Resources.UpgradeInstallerNotFoundDescription, installerPath);
                            Log.Write(errorMessage);

                            if (Wizard.GetInstance().WizardType == WizardType.DefaultUI)
                            {
                                MessageBoxService.Show(errorMessage, Resources.UpgradeInstallerNotFoundCaption, MessageBoxButton.OK, MessageBoxImage.Error);
                                return;
                            }

                            CloseAction();
                            return;
                        }

                        UpdateViewModel.InstallerPath = installerPath;
                        // The update command's own guard is respected, so a failed CanExecute
                        // leaves the click without effect.
                        if (UpdateViewModel.UpdateCommand.CanExecute(null))
                        {
                            await UpdateViewModel.UpdateCommand.ExecuteAsync(null);
                        }
                    }
                }
                else
                {
                    await DialogService.ShowDialogAsync(WizardPage.DeploymentWindow);
                }
            }
            finally
            {
                DeployInProgress = false;
            }
        }

        /// <summary>
        /// Opens the local release notes when they sit beside the executable, otherwise the online
        /// help page; any failure to launch either shows a warning instead of throwing.
        /// </summary>
        private void OpenHelp(object obj)
        {
            try
            {
                string filePath = AppDomain.CurrentDomain.BaseDirectory + "EvveVexHyperVInstallationManagerReleaseNotes.pdf";
                if (File.Exists(filePath) == false)
                {
                    filePath = "http://www.help-portal.example/SSV-WebHelp/Welcome.htm";
                }
                // The path is handed to the shell, so the registered PDF viewer or default browser
                // opens it.
                System.Diagnostics.Process.Start(filePath);
            }
            catch
            {
                MessageBoxService.Show(Resources.OpenHelpFileWarning, Resources.MainDisplayName, MessageBoxButton.OK,
                                       MessageBoxImage.Warning);
            }
        }

        private void ExitApplication(object obj)
        {
            CloseAction();
        }

        /// <summary>
        /// Saves the current cluster configuration as an XML template; a cancelled dialog returns
        /// quietly and any save error is reported in a message box.
        /// </summary>
        private void SaveXmlTemplate(object obj)
        {
            try
            {
                var saveFileDialog = new Microsoft.Win32.SaveFileDialog()
                {
                    AddExtension = true, CheckPathExists = true, DefaultExt = ".xml", Filter = "XML Template|*.xml"
                };

                if (saveFileDialog.ShowDialog() != true) return;

                // The cast assumes the cluster configuration uses the Hyper-V XML template type; a
                // different type throws, and the catch below reports it.
                var configuration = (IGuestOsConfiguration<HypervXmlConfigurationTemplate>)Cluster.GetInstance().Configuration;
                configuration.SaveToXmlTemplate(saveFileDialog.FileName);

                MessageBoxService.Show(
                    string.Format(Resources.ConfigurationSavedMessageFormat, saveFileDialog.FileName),
                    Resources.ConfigurationSavedTitle, MessageBoxButton.OK, MessageBoxImage.Information);

            }
            catch (Exception ex)
            {
                MessageBoxService.Show(string.Format(Resources.ConfigurationSaveErrorMessageFormat, ex.Message),
                    Resources.CaptionError, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Loads a template into the cluster, then rebuilds and validates the configuration
        /// sections so the UI reflects the new values.
        /// </summary>
        private async Task LoadXmlTemplate(object obj)
        {
            try
            {
                var openFileDialog = new Microsoft.Win32.OpenFileDialog()
                {
                    AddExtension = true, CheckFileExists = true, CheckPathExists = true, DefaultExt = ".xml",
                    Filter = "XML Template|*.xml", Multiselect = false
                };

                if (openFileDialog.ShowDialog() != true) return;

                await Cluster.GetInstance().LoadXmlConfiguration(openFileDialog.FileName);

                // Sections are rebuilt before validation so that validation runs over the
                // parameters just loaded.
                ConfigurationSectionViewModel.SetParametersSections();
                ConfigurationSectionViewModel.ValidateSections();

                MessageBoxService.Show(
                    string.Format(Resources.ConfigurationLoadedMessageFormat, openFileDialog.FileName),
                    Resources.ConfigurationLoadedTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Load errors go straight to the WPF MessageBox, not through MessageBoxService.
                System.Windows.MessageBox.Show(
                    string.Format(Resources.ConfigurationLoadValidationError, Environment.NewLine + ex.Message),
                    Resources.MainMenuHeaderXmlTemplate, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OpenAbout(object obj)
        {
            DialogService.ShowDialog(WizardPage.AboutWindow);
        }

        /// <summary>
        /// Builds two parameters: one summary per network and one entry per virtual switch that
        /// belongs to a listed hypervisor.
        /// </summary>
        internal static TmyEventParam[] GetNetsParamForTmy()
        {
            var netsCfg = Cluster.GetInstance().Configuration;
            return new[]
            {
                new TmyEventParam
                {
                    // Network appends comma-joined hypervisorId/ip pairs of its custom ports, and
                    // Switch lists hypervisorId/switchId bindings; a null collection yields an
                    // empty list, so Network then ends in a single space.
                    Name = "Networks",
                    Value = netsCfg.Networks.Select(n => new Tools.NetParamsForTmyHolder
                    {
                        Cidr = n.Cidr,
                        DefaultGateway = n.DefaultGateway?.ToString(),
                        DnsServers = n.DnsServers?.Select(ip => ip.ToString()).ToArray(),
                        Name = n.Name,
                        Netmask = n.Netmask?.ToString(),
                        Network =
                            $"{n.Network} {string.Join(",", netsCfg.CustomPorts?.Where(b => b.NetworkName == n.Name).Select(b => $"{b.HypervisorId}/{b.IpAddress}") ?? Array.Empty<string>())}",
                        NetworkType = n.NetworkType.ToString(),
                        PortsPerNetwork = n.PortsPerNetwork,
                        UseDhcp = n.UseDhcp,
                        VlanId = n.VlanId,
                        Switch =
                            $"{string.Join(",", netsCfg.NetworkBindings?.Where(b => b.NetworkName == n.Name).Select(b => $"{b.HypervisorId}/{b.VirtualSwitchId}") ?? Array.Empty<string>())}"
                    }).ToArray()
                },
                new TmyEventParam
                {
                    Name = "Switches",
                    Value = netsCfg.VirtualSwitches?.Where(s => netsCfg.Hypervisors.Any(h => h.Id == s.HypervisorId))
                        .Select(s =>
                    {
                        // One-based position of the switch's hypervisor; with hypervisors [A, B,
                        // C] a switch on B gets 2. First() cannot fail, because switches without a
                        // listed hypervisor are filtered out above.
                        var hvNum = netsCfg.Hypervisors.Select((h, i) => new { h, i })
                            .Where(hi => hi.h.Id == s.HypervisorId).Select(hi => hi.i).First() + 1;
                        // One-based position among distinct switch ids; ids [s1, s2, s1, s3]
                        // reduce to [s1, s2, s3], so s3 gets 3, giving the name
                        // <HYPERVISOR_02>/SWITCH_03 with two-digit padding.
                        var swNum = netsCfg.VirtualSwitches.Select(sw => sw.Id).Distinct()
                            .Select((sw, i) => new { sw, i }).Where(swi => swi.sw == s.Id).Select(swi => swi.i).First() +
                                       1;
                        // The value pairs the switch id with its first bound physical adapter id;
                        // without an adapter the null concatenates as empty, leaving a trailing
                        // slash.
                        return new TmyEventParam
                        {
                            Name = $"<HYPERVISOR_{hvNum:00}>/SWITCH_{swNum:00}",
                            Value = s.Id + "/" + netsCfg.PhysicalAdapters?.FirstOrDefault(pa => pa.VirtualSwitchId == s.Id)?.Id
                        };
                    }).ToArray()
                }
            };
        }

        /// <summary>
        /// Snapshot of the hosts section: the hypervisor ids in configuration order, plus the MPIO
        /// flag.
        /// </summary>
        internal static TmyEventParam[] GetHostsParamForTmy()
        {
            var netsCfg = Cluster.GetInstance().Configuration;
            return new[]
            {
                new TmyEventParam
                {
                    Name = HYPERVISORS,
                    Value = netsCfg.Hypervisors.Select(h => h.Id).ToArray()
                },
                new TmyEventParam
                {
                    Name = "EnableMpio",
                    Value = netsCfg.EnableMpio
                }
            };
        }

        /// <summary>
        /// Snapshot of the VM section; each scalar is stored as the raw value and later compared
        /// through its string form in CompareSectionParams.
        /// </summary>
        internal static TmyEventParam[] GetVmParamsForTmy()
        {
            var netsCfg = Cluster.GetInstance().Configuration;
            return new[]
            {
                new TmyEventParam
                {
                    Name = "CpuCount",
                    Value = netsCfg.CpuCount
                },
                new TmyEventParam
                {
                    Name = "RamSizeMb",
                    Value = netsCfg.RamSizeMb
                },
                new TmyEventParam
                {
                    Name = "DiskMaxSizeBytes",
                    Value = netsCfg.DiskMaxSizeBytes
                },
                new TmyEventParam
                {
                    Name = "TimeZoneId",
                    Value = netsCfg.TimeZoneId
                },
                new TmyEventParam
                {
                    Name = "AdministratorPassword",
                    Value = netsCfg.AdministratorPassword
                },
                new TmyEventParam
                {
                    Name = "AutoCreatePool",
                    Value = netsCfg.AutoCreatePool
                },
                new TmyEventParam
                {
                    Name = HYPERVISORS_COMPUTER_NAME,
                    Value = netsCfg.Hypervisors.Select(h =>
                        new Tools.HypervizorComputerName
                        {
                            Id = h.Id,
                            ComputerName = h.ComputerName
                        }).ToArray()
                }
            };
        }

        /// <summary>
        /// Turns null into an empty string, so a null value and an empty string count as equal in
        /// comparisons.
        /// </summary>
        private static string ExtractAsString(object v)
        {
            return v?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Replaces each new parameter's value with an object whose IsChanged is "True" or "False"
        /// against the base entry of the same name; a parameter absent from the base is returned
        /// unchanged with its raw value.
        /// </summary>
        internal static TmyEventParam[] CompareSectionParams(TmyEventParam[] newValues, TmyEventParam[] baseValues)
        {
            return newValues.Select(v =>
            {
                var basePar = baseValues.FirstOrDefault(b => b.Name.Equals(v.Name));
                if (basePar == null) return v;
                object value;
                switch (v.Name)
                {
                    // Ids are joined in order, so ["h1","h2"] against ["h1","h2"] gives "False",
                    // while the reordered ["h2","h1"] gives "True".
                    case HYPERVISORS:
                        var v1 = v.Value as string[];
                        var v2 = basePar.Value as string[];
                        value = new
                        {
                            IsChanged = string.Join(Environment.NewLine, v1).Equals(string.Join(Environment.NewLine, v2))
                                ? bool.FalseString
                                : bool.TrueString
                        };
                        break;
                    // Entries are compared through their ToString output joined in order, so the
                    // result depends on what HypervizorComputerName.ToString includes.
                    case HYPERVISORS_COMPUTER_NAME:
                        var computer1 = v.Value as Tools.HypervizorComputerName[];
                        var computer2 = basePar.Value as Tools.HypervizorComputerName[];
                        value = new
                        {
                            IsChanged = string.Join(Environment.NewLine,
                                        computer1.Select(d => d.ToString()))
                                    .Equals(string.Join(Environment.NewLine, computer2.Select(d => d.ToString())))
                                ? bool.FalseString
                                : bool.TrueString
                        };
                        break;
                    case "Networks": 
                        value = Tools.ComputeIsChangedForNetworks(basePar, v);
                        break;
                    case "Switches":
                        value = Tools.ComputeIsChangedForSwitches(basePar, v);
                        break;
                    // Secure strings are turned back into plain text only to compare them; the
                    // object returned holds just the flag.
                    case "DcsAdminPassword" :
                        value = new
                        {
                            IsChanged = ((SecureString)v.Value).ToUnsecureString() != ((SecureString)basePar.Value).ToUnsecureString() ? bool.TrueString : bool.FalseString
                        };
                        break;
                    // All other parameters compare their string forms; for example CpuCount 4
                    // against 4 gives "False", and 4 against 8 gives "True".
                    default:
                        value = new
                        {
                            IsChanged = ExtractAsString(v.Value).Equals(ExtractAsString(basePar.Value)) ? bool.FalseString : bool.TrueString
                        };
                        break;
                }
                return new TmyEventParam
                {
                    Name = v.Name,
                    Value = value
                };
            }).ToArray();
        }
        #endregion
    }
}
