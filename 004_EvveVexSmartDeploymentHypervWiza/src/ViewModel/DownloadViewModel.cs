/*
 * Works out which installer packages, component files and installation images are needed, then
 * downloads them while showing per-file and overall progress in bound properties. The constructor
 * builds _allKnownFiles, a map from remote URL to local path and caption. It uses the unattended
 * command parameters or, otherwise, the cluster settings. DownloadFilesAsync drives each attempt:
 * CalculateAsync checks storage, keeps only files reported new and checks free space, filling
 * _filesToDownload and _totalBytesToReceive. DownloadFileAsync then fetches each file in turn, and
 * DownloaderOnProgressChanged turns byte counts into both progress bars. Failed attempts are
 * retried by user choice or by RetryCount, and CloseAction ends the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using EvveVex.SmartDeployment.Actions.GuestOs;
using EvveVex.SmartDeployment.Clients.Common.WpfHelper;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Extensions.Downloader;
using EvveVex.SmartDeployment.HypervWizard.Helper;
using EvveVex.SmartDeployment.HypervWizard.Model;
using EvveVex.SmartDeployment.HypervWizard.Properties;
using DownloaderResources = EvveVex.SmartDeployment.Extensions.Properties.Resources;


namespace EvveVex.SmartDeployment.HypervWizard.ViewModel
{
    /// <summary>
    ///     View model for Download window
    /// </summary>
    public class DownloadViewModel : BindableBase
    {
        #region ctor
        /// <summary>
        /// Reads the Wizard, Cluster and Settings singletons while building the file map, and
        /// throws when Core is requested without a supported server version.
        /// </summary>
        public DownloadViewModel()
        {
            Initialize();
        }

        /// <summary>
        ///     Method initializes the view model
        /// </summary>
        private void Initialize()
        {
            // SetValues writes the backing fields directly, so no PropertyChanged events fire
            // while the object is still being built.
            SetValues();

            _totalBytesReceived   = 0;
            _totalBytesToReceive  = 0;

            // Key is the remote URL, Item1 is the local path made absolute against the current
            // directory, and Item2 is the caption shown while downloading. Dictionary.Add throws
            // ArgumentException on a repeated key, so every URL added below must be distinct.
            _allKnownFiles = new Dictionary<string, Tuple<string, string>>
            {
                //SM Pack
                {
                    DownloadManager.SmpInstallerUrl,
                    new Tuple<string, string>(Path.GetFullPath(Settings.Default.SmpInstallerPackage), DownloaderResources.DownloaderSmpInstallerTitle)
                },
                //Universal WIK
                {
                    DownloadManager.WikInstallerUrl,
                    new Tuple<string, string>(Path.GetFullPath(Settings.Default.WikInstallerPackage), DownloaderResources.DownloaderWikInstallerTitle)
                },
                //SSY
                {
                    DownloadManager.HvsanInstallerUrl,
                    new Tuple<string, string>(Path.GetFullPath(Settings.Default.EvveVexServerInstallerPath), DownloaderResources.DownloaderSSYInstallerTitle)
                },
            };

            // Component files go into the same folder as the server installer; if no folder can be
            // taken from that path, no components are added.
            var path    = Path.GetDirectoryName(Path.GetFullPath(Settings.Default.EvveVexServerInstallerPath));
            if (path != null)
            {
                foreach (var component in DownloadManager.HvsanComponentsUrls)
                {
                    // Path.GetFileName takes the text after the last slash of the URL, so each
                    // component keeps its remote file name inside the installer folder.
                    var name    = Path.GetFileName(component);
                    if (name != null)
                    {
                        _allKnownFiles.Add(component, new Tuple<string, string>(Path.Combine(path, name), DownloaderResources.DownloaderSSYComponentsTitle));
                    }
                }
            }

            // In unattended download mode, the images come from the requested type and version and
            // may be several; otherwise exactly one image is chosen from the cluster.
            if (Wizard.GetInstance().WizardType == WizardType.UnattendedDownload)
            {
                //get media according to required configuration and version
                var parameters    = (UnattendedDownload)Wizard.GetInstance().CommandParameters;
                var type          = parameters.WindowsType;

                // WinVersion.All adds every image of the type, and None adds only the base desktop
                // image. For example, type All with version All adds four desktop images and three
                // Core images.
                if ((type == WinType.Desktop) || (type == WinType.All))
                {
                    if ((parameters.WindowsVersion == Model.WinVersion.None) || (parameters.WindowsVersion == Model.WinVersion.All))
                    {
                        _allKnownFiles.Add(DownloadManager.HvsanImageUrl, new Tuple<string, string>(Path.GetFullPath(Settings.Default.InstallationMedia), DownloaderResources.DownloaderSSYImageTitle));
                    }
                    if ((parameters.WindowsVersion == Model.WinVersion.Server2019) || (parameters.WindowsVersion == Model.WinVersion.All))
                    {
                        _allKnownFiles.Add(DownloadManager.Hvsan2019ImageUrl, new Tuple<string, string>(Path.GetFullPath(Settings.Default.InstallationMedia2019), DownloaderResources.DownloaderSSYImageTitle));
                    }
                    if ((parameters.WindowsVersion == Model.WinVersion.Server2022) || (parameters.WindowsVersion == Model.WinVersion.All))
                    {
                        _allKnownFiles.Add(DownloadManager.Hvsan2022ImageUrl, new Tuple<string, string>(Path.GetFullPath(Settings.Default.InstallationMedia2022), DownloaderResources.DownloaderSSYImageTitle));
                    }
                    if ((parameters.WindowsVersion == Model.WinVersion.Server2025) || (parameters.WindowsVersion == Model.WinVersion.All))
                    {
                        _allKnownFiles.Add(DownloadManager.Hvsan2025ImageUrl, new Tuple<string, string>(Path.GetFullPath(Settings.Default.InstallationMedia2025), DownloaderResources.DownloaderSSYImageTitle));
                    }
                }
                if ((type == WinType.Core) || (type == WinType.All))
                {
                    // Core has no base image, so Core with None fails here. Type All with None
                    // passes this check, matches none of the Core branches below, and downloads
                    // only the base desktop image.
                    if ((parameters.WindowsVersion == Model.WinVersion.None) && (type == WinType.Core))
                    {
                        Log.LogError(Resources.Server2016NotSupported);
                        throw new Exception(Resources.Server2016NotSupported);
                    }
                    if ((parameters.WindowsVersion == Model.WinVersion.Server2019) || (parameters.WindowsVersion == Model.WinVersion.All))
                    {
                        _allKnownFiles.Add(DownloadManager.Hvsan2019CoreImageUrl, new Tuple<string, string>(Path.GetFullPath(Settings.Default.InstallationMediaCore2019), DownloaderResources.DownloaderSSYImageTitle));
                    }
                    if ((parameters.WindowsVersion == Model.WinVersion.Server2022) || (parameters.WindowsVersion == Model.WinVersion.All))
                    {
                        _allKnownFiles.Add(DownloadManager.Hvsan2022CoreImageUrl, new Tuple<string, string>(Path.GetFullPath(Settings.Default.InstallationMediaCore2022), DownloaderResources.DownloaderSSYImageTitle));
                    }
                    if ((parameters.WindowsVersion == Model.WinVersion.Server2025) || (parameters.WindowsVersion == Model.WinVersion.All))
                    {
                        _allKnownFiles.Add(DownloadManager.Hvsan2025CoreImageUrl, new Tuple<string, string>(Path.GetFullPath(Settings.Default.InstallationMediaCore2025), DownloaderResources.DownloaderSSYImageTitle));
                    }
                }

            }
            else
            {
                // The cluster's Windows version and OS type pick a single URL and settings path.
                // Any version other than 2019, 2022 or 2025 falls to the default case.
                var osType = Cluster.GetInstance().WinType;
                string url;
                string file;
                switch (Cluster.GetInstance().WindowsVersion)
                {
                    case KnownWindowsVersion.Windows2019:
                        url = (osType == OperatingSystemType.Core) ? DownloadManager.Hvsan2019CoreImageUrl : DownloadManager.Hvsan2019ImageUrl;
                        file = (osType == OperatingSystemType.Core) ? Settings.Default.InstallationMediaCore2019 : Settings.Default.InstallationMedia2019;
                        break;
                    case KnownWindowsVersion.Windows2022:
                        url = (osType == OperatingSystemType.Core) ? DownloadManager.Hvsan2022CoreImageUrl : DownloadManager.Hvsan2022ImageUrl;
                        file = (osType == OperatingSystemType.Core) ? Settings.Default.InstallationMediaCore2022 : Settings.Default.InstallationMedia2022;
                        break;
                    case KnownWindowsVersion.Windows2025:
                        url = (osType == OperatingSystemType.Core) ? DownloadManager.Hvsan2025CoreImageUrl : DownloadManager.Hvsan2025ImageUrl;
                        file = (osType == OperatingSystemType.Core) ? Settings.Default.InstallationMediaCore2025 : Settings.Default.InstallationMedia2025;
                        break;
                    default:
                        // The default case has no Core image, so Core is rejected before the base
                        // desktop image is chosen.
                        if (osType == OperatingSystemType.Core)
                        {
                            Log.LogError(Resources.Server2016NotSupported);
                            throw new Exception(Resources.Server2016NotSupported);
                        }
                        url = DownloadManager.HvsanImageUrl;
                        file = Settings.Default.InstallationMedia;
                        break;
                }
                _allKnownFiles.Add(url, new Tuple<string, string>(Path.GetFullPath(file), DownloaderResources.DownloaderSSYImageTitle));
            }
        }

        /// <summary>
        ///     Set default values for view model properties
        /// </summary>
        private void SetValues()
        {
            _cancelButtonCaption = Resources.OptionCancel;
            _currentProgressTitle = string.Empty;
            _currentProgressTitleInfo = string.Empty;
            _currentProgressValue = 0;
            _totalProgressTitle = string.Empty;
            _totalProgressTitleInfo = string.Empty;
            _totalProgressValue = 0;
            _downloadInProgress = false;
        }
        #endregion

        #region private fields
        private bool _downloadInProgress;
        private string _cancelButtonCaption;
        private string _currentProgressTitle;
        private string _currentProgressTitleInfo;
        private double _currentProgressValue;
        private string _totalProgressTitle;
        private string _totalProgressTitleInfo;
        private double _totalProgressValue;

        /// <summary>
        /// Bytes of files already finished in the current attempt; the current file's partial bytes
        /// are added only when progress is computed.
        /// </summary>
        private long _totalBytesReceived;
        /// <summary>
        /// Sum of the sizes of the files CalculateAsync found new, used as the denominator of the
        /// total progress.
        /// </summary>
        private long _totalBytesToReceive;

        private Dictionary<string, Tuple<string, string>> _allKnownFiles;
        /// <summary>
        /// The subset of _allKnownFiles that CalculateAsync found new, rebuilt on every attempt and
        /// walked in order by DownloadFilesAsync.
        /// </summary>
        private Dictionary<string, Tuple<string, string>> _filesToDownload;

        /// <summary>
        /// Set either by the exception caught around the download or by the service's completion
        /// event, then rethrown by DownloadFileAsync.
        /// </summary>
        private Exception _downloadException;
        /// <summary>
        /// Holds the service for the file being downloaded and is cleared after each file, so
        /// Downloader is null between downloads.
        /// </summary>
        private IDownloadService _downloader;
        #endregion

        #region Public Properties
        public Action CloseAction { get; set; }
        public IMessageBoxService MessageBoxService { get; set; }

        public IDownloadService Downloader => _downloader;
        #endregion

        #region Bindable properties
        /// <summary>
        ///     Defines property value about is download in progress or not
        /// </summary>
        public bool DownloadInProgress
        {
            get => _downloadInProgress;
            set
            {
                _downloadInProgress = value;
                RaisePropertyChanged("DownloadInProgress");
            }
        }

        /// <summary>
        ///     Defines property value for cancel button caption
        /// </summary>
        public string CancelButtonCaption
        {
            get => _cancelButtonCaption;
            set
            {
                _cancelButtonCaption = value;
                RaisePropertyChanged("CancelButtonCaption");
            }
        }

        /// <summary>
        ///     Defines property value for current progress title
        /// </summary>
        public string CurrentProgressTitle
        {
            get => _currentProgressTitle;
            set
            {
                _currentProgressTitle = value;
                RaisePropertyChanged("CurrentProgressTitle");
            }
        }

        /// <summary>
        ///     Defines property value for current progress title info
        /// </summary>
        public string CurrentProgressTitleInfo
        {
            get => _currentProgressTitleInfo;
            set
            {
                _currentProgressTitleInfo = value;
                RaisePropertyChanged("CurrentProgressTitleInfo");
            }
        }

        /// <summary>
        ///     Defines property value for current progress
        /// </summary>
        public double CurrentProgressValue
        {
            get => _currentProgressValue;
            set
            {
                _currentProgressValue = value;
                RaisePropertyChanged("CurrentProgressValue");
            }
        }

        /// <summary>
        ///     Defines property value for total progress title
        /// </summary>
        public string TotalProgressTitle
        {
            get => _totalProgressTitle;
            set
            {
                _totalProgressTitle = value;
                RaisePropertyChanged("TotalProgressTitle");
            }
        }

        /// <summary>
        ///     Defines property value for total progress title info
        /// </summary>
        public string TotalProgressTitleInfo
        {
            get => _totalProgressTitleInfo;
            set
            {
                _totalProgressTitleInfo = value;
                RaisePropertyChanged("TotalProgressTitleInfo");
            }
        }

        /// <summary>
        ///     Defines property value for total progress
        /// </summary>
        public double TotalProgressValue
        {
            get => _totalProgressValue;
            set
            {
                _totalProgressValue = value;
                RaisePropertyChanged("TotalProgressValue");
            }
        }
        #endregion

        #region private methods

        /// <summary>
        /// Resets the byte counters and shows a calculating state, then throws if remote storage is
        /// unreachable. A service is created per known file to ask whether it is new. Only new
        /// files are counted, checked for space and added to _filesToDownload.
        /// </summary>
        private async Task CalculateAsync()
        {
            _totalBytesReceived = 0;
            _totalBytesToReceive = 0;
            //set view
            CurrentProgressTitle = Resources.DownloadCalculateTitle;
            CurrentProgressTitleInfo = string.Empty;
            CurrentProgressValue = 0;
            TotalProgressTitle = Resources.DownloadCalculateTitle;
            TotalProgressTitleInfo = string.Empty;
            TotalProgressValue = 0;

            //check connection
            bool status = await DownloadManager.CheckForStorageConnectionAsync();
            if (!status)
            {
                throw new Exception(DownloaderResources.DownloaderRemoteStorageUnavailable);
            }

            _filesToDownload = new Dictionary<string, Tuple<string, string>>();
            // Remaining free space per drive, so several files bound for the same drive are
            // charged against one shared figure. For example, 10 GB free and two 6 GB files: the
            // first leaves 4 GB, and the second fails because 4 <= 6.
            var drives = new Dictionary<string, long>();
            foreach (var asset in _allKnownFiles)
            {
                var service = DownloadManager.Create(asset.Key, asset.Value.Item1);
                var isNew = await service.IsNewFileAsync();

                if (isNew)
                {
                    // DriveInfo is built from the absolute local path, and its Name is the drive
                    // root, which serves as the key.
                    var drive = new DriveInfo(asset.Value.Item1);
                    if (!drives.ContainsKey(drive.Name))
                    {
                        drives.Add(drive.Name, drive.TotalFreeSpace);
                    }
                    long freeSpace = drives[drive.Name];
                    long size = await service.GetFileSizeAsync();

                    // The check uses <=, so a file exactly as large as the remaining space also
                    // fails.
                    if (freeSpace <= size)
                    {
                        throw new IOException(DownloaderResources.DownloaderFailedNotEnoughSpace);
                    }
                    drives[drive.Name] -= size;
                    _totalBytesToReceive += size;
                    _filesToDownload.Add(asset.Key, asset.Value);
                }
            }
        }

        /// <summary>
        /// Divides by 1,048,576 (2^20) and formats with two decimals in the current culture. For
        /// example, 5,242,880 bytes gives "5.00 MB".
        /// </summary>
        private string ConvertToMbStr(long value)
        {
            const double oneMegaByte = 1.048576E+6;
            var res = value / oneMegaByte;
            return string.Format("{0:N2} MB", res);
        }

        /// <summary>
        /// Downloads one file with a fresh service, subscribing the progress and completion
        /// handlers. Any failure, from the awaited call or from the completion event, is kept in
        /// _downloadException and thrown only after _downloader is cleared. On success it forces a
        /// 100% update and adds the file's size to _totalBytesReceived.
        /// </summary>
        private async Task DownloadFileAsync(string downloadRemotePath, string downloadLocalPath, string caption)
        {
            CurrentProgressTitle = DownloaderResources.DownloaderDownloading + " " + caption;
            _downloadException = null;
            CurrentProgressValue = 0;

            // Before the first progress event, the remaining-total label shows everything not yet
            // received in this attempt.
            TotalProgressTitleInfo = ConvertToMbStr(_totalBytesToReceive - _totalBytesReceived);
            long remoteFileSize = 0;

            try
            {
                _downloader = DownloadManager.Create(downloadRemotePath, downloadLocalPath);
                // The size is read again here rather than taken from CalculateAsync, and this
                // value feeds the final progress update and _totalBytesReceived.
                remoteFileSize = await _downloader.GetFileSizeAsync();
                _downloader.DownloadFileCompleted += DownloaderOnDownloadFileCompleted;
                _downloader.ProgressChanged += DownloaderOnProgressChanged;
                Log.Write($"Start download {downloadRemotePath} to {downloadLocalPath}.");
                await _downloader.DownloadFileAsync();
            }
            catch (Exception exception)
            {
                _downloadException = exception;
            }
            finally
            {
                _downloader = null;
            }

            // The completion event can report an error even when the awaited download returned
            // normally, so the field is checked after the try block.
            if (_downloadException != null)
            {
                throw _downloadException;
            }
            // A final update at 100% brings both bars to the file's end, even if the last event
            // reported fewer bytes.
            DownloaderOnProgressChanged(new DownloadProgress { Progress = 100, BytesReceived = remoteFileSize, TotalBytesToReceive = remoteFileSize});
            _totalBytesReceived += remoteFileSize;
        }

        /// <summary>
        /// Total percent is 100 × (bytes of finished files + bytes of the current file) / total
        /// bytes. For example, with 200 MB total, 50 MB finished and 25 MB of the current file
        /// received, the result is 37.5.
        /// </summary>
        private void DownloaderOnProgressChanged(DownloadProgress downloadProgress)
        {
            CurrentProgressValue = downloadProgress.Progress;
            CurrentProgressTitleInfo = string.Format(Resources.DownloadCurrentProgressInfo, ConvertToMbStr(downloadProgress.BytesReceived), ConvertToMbStr(downloadProgress.TotalBytesToReceive));
            double totalProgressValue = 100 * (_totalBytesReceived + downloadProgress.BytesReceived) / ((double)_totalBytesToReceive);
            TotalProgressValue = totalProgressValue;
            TotalProgressTitleInfo = ConvertToMbStr(_totalBytesToReceive - _totalBytesReceived - downloadProgress.BytesReceived) ?? "";
        }

        /// <summary>
        /// Logs the end of a download and records any error for DownloadFileAsync to rethrow.
        /// </summary>
        private void DownloaderOnDownloadFileCompleted(Exception exception)
        {
            var msg = "Download is completed";
            if(exception != null)
            {
                msg += $" with exception {exception}";
                _downloadException = exception;
            }
            Log.Write(msg);
        }
        #endregion

        #region commands implementation

        /// <summary>
        ///     Download files
        /// </summary>
        public async Task DownloadFilesAsync()
        {
            // True only after every selected file has downloaded in some attempt; it decides at
            // the end whether the window closes.
            bool passed = false;
            var parameters = (UnattendedDownload)Wizard.GetInstance().CommandParameters;
            var tries = 0;
            bool retry;
            do
            {
                // Each attempt reruns CalculateAsync from scratch, so the counters and file list
                // reflect whatever the services report as new at that moment.
                tries++;
                DownloadInProgress = true;
                retry = false;
                try
                {
                    await CalculateAsync();
                    var completedFiles = 0;
                    TotalProgressValue = 0;
                    // The title shows completed and total file counts and is updated after each
                    // file finishes.
                    TotalProgressTitle = string.Format(Resources.DownloadTotalProgressTitle, completedFiles, _filesToDownload.Count);
                    foreach (var file in _filesToDownload)
                    {
                        await DownloadFileAsync(file.Key, file.Value.Item1, file.Value.Item2);
                        TotalProgressTitle = string.Format(Resources.DownloadTotalProgressTitle, ++completedFiles, _filesToDownload.Count);
                    }

                    CurrentProgressValue = 100;
                    CurrentProgressTitle = Resources.DownloadCompletedTitle;
                    CurrentProgressTitleInfo = string.Empty;
                    TotalProgressValue = 100;
                    TotalProgressTitleInfo = "0 MB";
                    CancelButtonCaption = Resources.OptionFinish;
                    passed = true;
                }
                catch (Exception exception)
                {
                    // Joins the exception's message with its inner exception's message, if any,
                    // for both the log and the dialog.
                    var msg = string.Format(DownloaderResources.DownloaderFailed, Environment.NewLine, exception.Message + " " + exception.InnerException?.Message);
                    Log.Write(msg);
                    if (Wizard.GetInstance().WizardType == WizardType.DefaultUI)
                    {
                        // In the interactive wizard, the user decides on a retry through a Yes/No
                        // dialog.
                        var dr = MessageBoxService.Show(msg + Environment.NewLine + DownloaderResources.DownloaderRetry, Resources.CaptionError, MessageBoxButton.YesNo, MessageBoxImage.Hand);
                        retry = dr == MessageBoxResult.Yes;
                    }
                    else
                    {
                        // Otherwise RetryCount sets how many extra attempts follow the first, and
                        // a negative value retries without limit. For example, RetryCount 2
                        // retries after attempts 1 and 2 and stops after attempt 3; RetryCount 0
                        // gives one attempt.
                        retry = (tries < parameters.RetryCount + 1) || (parameters.RetryCount < 0);
                    }
                }
                finally
                {
                    // Runs after every attempt, successful or not, so the in-progress flag is
                    // cleared before any retry sets it again.
                    DownloadInProgress = false;
                }
            } while (retry);

            // Unattended runs always close, whatever the outcome. The interactive wizard closes
            // only after a failure the user chose not to retry; on success it stays open with the
            // Finish caption. CloseAction must be assigned before this point.
            if ((Wizard.GetInstance().WizardType != WizardType.DefaultUI) || (!passed))
            {
                CloseAction();
            }
        }
        #endregion
    }
}
