/*
 * Backs a dialog that edits the DCS admin password and the skip flag of an IDcsAdminConfiguration.
 * The fields start from the configuration, and the bound properties change only these fields. The
 * save command copies them back, runs the configuration's own validation plus an optional password
 * match, then either closes the dialog or shows the first error in a message box.
 * MessageBoxService and CloseAction must be set before the command runs.
 */
using System;
using System.Security;
using System.Windows;
using EvveVex.Integrations.Common.Core;
using EvveVex.SmartDeployment.Clients.Common.WpfHelper;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.HypervWizard.Helper;
using EvveVex.SmartDeployment.Templates.Config;

namespace EvveVex.SmartDeployment.HypervWizard.ViewModel
{
    public class DcsAdminConfigurationViewModel : BindableBase
    {
        private readonly IDcsAdminConfiguration _configuration;
        private SecureString _password;
        private SecureString _repeatPassword;
        private bool _skipDcsAdminConfiguration;

        public Action CloseAction { get; set; }
        public IMessageBoxService MessageBoxService { get; set; }
        public RelayCommand SaveConfigurationCommand { get; set; }

        public DcsAdminConfigurationViewModel(IDcsAdminConfiguration configuration)
        {
            if (configuration == null) throw new ArgumentNullException(nameof(configuration));

            RequiresConfirmation = false;
            CanClose = false;

            _configuration = configuration;
            // Both fields start from the stored password, so an already saved password counts as
            // confirmed without retyping; a null stored password leaves both null.
            _password = _repeatPassword = _configuration.DcsAdminPassword?.ToSecureString();
            _skipDcsAdminConfiguration = _configuration.SkipDcsAdminConfiguration;
            CanSkipDcsAdminConfiguration = _configuration.CanSkipDcsAdminConfiguration;

            SaveConfigurationCommand = new RelayCommand(SaveConfiguration);
        }

        public SecureString Password
        {
            get => _password;
            set
            {
                _password = value;
                RaisePropertyChanged(nameof(Password));
            }
        }

        public SecureString RepeatPassword
        {
            get => _repeatPassword;
            set
            {
                _repeatPassword = value;
                RaisePropertyChanged(nameof(RepeatPassword));
            }
        }

        public bool SkipDcsAdminConfiguration
        {
            get => _skipDcsAdminConfiguration;
            set
            {
                _skipDcsAdminConfiguration = value;
                RaisePropertyChanged(nameof(SkipDcsAdminConfiguration));
            }
        }

        public bool CanSkipDcsAdminConfiguration { get; }
        public bool RequiresConfirmation { get; }
        public bool CanClose { get; private set; }

        /// <summary>
        /// Copies the fields into the configuration before validating, so the configuration keeps
        /// the entered values even when validation fails and the dialog stays open.
        /// </summary>
        private void SaveConfiguration(object parameter)
        {
            _configuration.SkipDcsAdminConfiguration = _skipDcsAdminConfiguration;
            _configuration.DcsAdminPassword = _password?.ToUnsecureString();

            if (Validate(out string errorMessage))
            {
                // CanClose is set before CloseAction is called, so the closing code sees the
                // dialog as allowed to close.
                CanClose = true;
                CloseAction();
            }
            else
            {
                MessageBoxService.Show(errorMessage, Properties.Resources.DcsAdminConfigTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private bool Validate(out string errorMessage)
        {
            errorMessage = null;
            // Any result at all counts as failure, and only the first is reported: two results
            // yield the first message and false.
            foreach (ValidationResult result in _configuration.Validate())
            {
                errorMessage = result.Message;
                return false;
            }

            // The match check runs only when RequiresConfirmation is true and skip is off, and it
            // compares the stored password with the repeat field as plain strings.
            if (RequiresConfirmation && !_configuration.SkipDcsAdminConfiguration)
            {
                if (!_configuration.DcsAdminPassword.Equals(_repeatPassword?.ToUnsecureString()))
                {
                    errorMessage = Properties.Resources.DcsAdminConfigPasswordsMatch;
                    return false;
                }
            }

            return true;
        }
    }
}
