/*
 * Collects the cluster address and credentials, plus a second address and password in the
 * scalability scenario, and then connects through the shared Cluster instance. SetValues seeds the
 * fields from user settings and, for unattended or template runs, from the wizard's command
 * parameters; an unattended run queues the login command to run by itself. Every input setter
 * re-queries LoginCommand, whose ValidateFields decides whether login is possible. Login saves the
 * non-secret settings, shows progress from Cluster's ProgressChanged events while connecting, and
 * calls CloseAction only after a successful connection.
 */
using System;
using System.Security;
using System.Windows;
using System.Windows.Threading;
using EvveVex.SmartDeployment.Clients.Common.WpfHelper;
using EvveVex.SmartDeployment.HypervWizard.Helper;
using EvveVex.SmartDeployment.HypervWizard.Model;
using EvveVex.SmartDeployment.HypervWizard.Properties;
using EvveVex.SmartDeployment.Templates.GuestOs;

namespace EvveVex.SmartDeployment.HypervWizard.ViewModel
{
    /// <summary>
    /// Login view model.
    /// </summary>
    public class LoginViewModel: BindableBase
    {

        #region Public Properties

        /// <summary>
        /// Called by Login only after a successful connection, so it must be set before a login can
        /// succeed.
        /// </summary>
        public Action CloseAction { get; set; }

        public IMessageBoxService MessageBoxService { get; set; }

        public RelayCommand LoginCommand { get; set; }

        #endregion

        #region Construction

        /// <summary>
        /// Default constructor.
        /// </summary>
        public LoginViewModel()
        {
            Initialize();
        }

        private void Initialize()
        {
            // SetValues runs before LoginCommand exists, so it assigns fields directly instead of
            // using the setters, which call LoginCommand.RaiseCanExecuteChanged.
            SetValues();

            LoginCommand = new RelayCommand(Login, ValidateFields);
        }

        private void SetValues()
        {
            _clusterAddress = Settings.Default.ClusterAddress;
            _isDefaultCredentials = Settings.Default.UseDefaultCredentials;
            _clusterUserName = Settings.Default.ClusterUserName;

            switch (Wizard.GetInstance().WizardType)
            {
                case WizardType.UnattendedDeployAdd:
                    var unattendedParams = (UnattendedDeployAdd) Wizard.GetInstance().CommandParameters;

                    // A missing credential in the parameters means default credentials are used;
                    // otherwise the user name and secure password come from the credential.
                    if (unattendedParams.Credential == null)
                    {
                        _isDefaultCredentials = true;
                    }
                    else
                    {
                        _isDefaultCredentials = false;
                        _clusterUserName = unattendedParams.Credential.UserName;
                        _clusterPassword = unattendedParams.Credential.SecurePassword;
                    }

                    // A missing address in the parameters keeps the one loaded from settings.
                    _clusterAddress = unattendedParams.ClusterAddress ?? _clusterAddress;

                    // The second address and its password are taken only in the scalability
                    // scenario. The login queued below runs on the dispatcher after the
                    // constructor finishes, by which time LoginCommand has been assigned.
                    if (Cluster.GetInstance().Scenario == HypervGuestOsConfigurationScenario.ScalabilityHostDeployment)
                    {
                        _ssyAddress = unattendedParams.InitialConnectionHost;
                        _ssyPassword = unattendedParams.DcsAdminPassword;
                    }

                    // Unattended mode; auto login
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => LoginCommand.Execute(null)));
                    break;
                case WizardType.LoadTemplate:
                    // Template loading reads the same parameter type but takes only addresses,
                    // never credentials, and does not log in automatically.
                    var deployParams = (UnattendedDeployAdd) Wizard.GetInstance().CommandParameters;

                    _clusterAddress = deployParams.ClusterAddress ?? _clusterAddress;

                    if (Cluster.GetInstance().Scenario == HypervGuestOsConfigurationScenario.ScalabilityHostDeployment)
                    {
                        _ssyAddress = deployParams.InitialConnectionHost;
                    }
                    break;
            }

            // Every wizard type starts idle and not logged in.
            _isProgress = false;
            _progressSatusText = Resources.StatusReady;
            _isLoggedIn = false;
        }

        #endregion

        #region Private Fields

        private string _clusterAddress;
        private bool _isDefaultCredentials;
        private string _clusterUserName;
        private SecureString _clusterPassword;
        private string _ssyAddress;
        private SecureString _ssyPassword;
        private bool _isLoggedIn;
        private bool _isProgress;
        private string _progressSatusText;

        #endregion

        #region Public Properties

        public string ClusterAddress
        {
            get { return _clusterAddress; }
            set
            {
                _clusterAddress = value;
                RaisePropertyChanged(nameof(ClusterAddress));
                LoginCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Credential fields are editable only when default credentials are off.
        /// </summary>
        public bool IsCredentialsEnabled => !IsDefaultCredentials;

        public bool IsDefaultCredentials
        {
            get { return _isDefaultCredentials; }
            set
            {
                _isDefaultCredentials = value;
                RaisePropertyChanged(nameof(IsDefaultCredentials));
                RaisePropertyChanged(nameof(IsCredentialsEnabled));
                // Switching to default credentials clears the user name and password; switching
                // back does not restore them.
                if (value)
                {
                    _clusterUserName = string.Empty;
                    RaisePropertyChanged(nameof(ClusterUserName));

                    _clusterPassword = null;
                    RaisePropertyChanged(nameof(ClusterPassword));
                }
                LoginCommand.RaiseCanExecuteChanged();
            }
        }

        public string ClusterUserName
        {
            get {return _clusterUserName; }
            set
            {
                _clusterUserName = value;
                RaisePropertyChanged(nameof(ClusterUserName));
                LoginCommand.RaiseCanExecuteChanged();
            }
        }

        public SecureString ClusterPassword
        {
            get {return _clusterPassword; }
            set
            {
                _clusterPassword = value;
                RaisePropertyChanged(nameof(ClusterPassword));
                LoginCommand.RaiseCanExecuteChanged();
            }
        }

        public string SsyAddress
        {
            get {return _ssyAddress; }
            set
            {
                _ssyAddress = value;
                RaisePropertyChanged(nameof(SsyAddress));
                LoginCommand.RaiseCanExecuteChanged();
            }
        }

        public SecureString SsyPassword
        {
            get {return _ssyPassword; }
            set
            {
                _ssyPassword = value;
                RaisePropertyChanged(nameof(SsyPassword));
                LoginCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Read from the Cluster on each access, so it follows the scenario at that moment.
        /// </summary>
        public bool IsScalability => Cluster.GetInstance().Scenario == HypervGuestOsConfigurationScenario.ScalabilityHostDeployment;

        public bool IsReady => !IsProgress;

        public bool IsProgress
        {
            get { return _isProgress; }
            set
            {
                _isProgress = value;
                RaisePropertyChanged(nameof(IsReady));
                RaisePropertyChanged(nameof(IsProgress));
            }
        }

        public string ProgressStatusText
        {
            get { return _progressSatusText; }
            set
            {
                _progressSatusText = value;
                RaisePropertyChanged(nameof(ProgressStatusText));
            }
        }  

        public bool IsLoggedIn
        {
            get { return _isLoggedIn; }
            set
            {
                if (value != _isLoggedIn)
                {
                    _isLoggedIn = value;
                    RaisePropertyChanged(nameof(IsLoggedIn));
                }
            }
        }

        #endregion

        #region Private Methods

        private async void Login(object parameter)
        {
            // The address, the default-credentials flag and the user name are saved before
            // connecting, so they persist even when the login fails; passwords are never written
            // to settings.
            Settings.Default.ClusterAddress = _clusterAddress;
            Settings.Default.UseDefaultCredentials = _isDefaultCredentials;
            Settings.Default.ClusterUserName = _clusterUserName;
            Settings.Default.Save();

            IsProgress = true;

            // Subscribed only for this attempt and removed in finally, so connection status text
            // reaches ProgressStatusText only while logging in.
            Cluster.GetInstance().ProgressChanged += LoginViewModel_ProgressChanged;

            try
            {
                // With default credentials, null is passed for the user name and password instead
                // of the stored values.
                await Cluster.GetInstance().ConnectAndQueryData(_ssyAddress, _ssyPassword, _clusterAddress,
                    _isDefaultCredentials ? null : _clusterUserName,
                    _isDefaultCredentials ? null : _clusterPassword);

                IsLoggedIn = true;
                ProgressStatusText = Resources.StatusReady;
            }
            catch (Exception ex)
            {
                IsLoggedIn = false;
                ProgressStatusText = Resources.StatusLoginFailed;
                
                if (Wizard.GetInstance().WizardType == WizardType.UnattendedDeployAdd)
                {
                    // An unattended run ends the process here with exit code -1, so no message box
                    // is shown.
                    Environment.Exit(-1);
                }

                MessageBoxService.Show(ex.Message, Resources.LoginDisplayName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Cluster.GetInstance().ProgressChanged -= LoginViewModel_ProgressChanged;
                IsProgress = false;
            }

            // Placed outside the try, so the view is closed only after progress has been reset and
            // the handler removed.
            if (IsLoggedIn)
            {
                CloseAction();
            }
        }

        private void LoginViewModel_ProgressChanged(string status)
        {
            ProgressStatusText = status;
        }

        private bool ValidateFields(object parameter)
        {
            bool scalabilityFilled = true;
            
            if (IsScalability)
            {
                // In the scalability scenario, the second address must be non-blank and its
                // password non-empty; a null password makes the comparison false.
                scalabilityFilled = !string.IsNullOrWhiteSpace(_ssyAddress) && SsyPassword?.Length > 0;
            }

            // For example, with the address set, default credentials off, the user name filled and
            // the password null, the result is false; turning default credentials on gives true
            // outside the scalability scenario.
            return !string.IsNullOrWhiteSpace(_clusterAddress) && (_isDefaultCredentials || (!string.IsNullOrWhiteSpace(_clusterUserName) && ClusterPassword?.Length > 0)) && scalabilityFilled;
        }

        #endregion
    }
}
