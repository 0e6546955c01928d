/*
 * Decides which main-window controls are enabled by combining plain flags with the deployment
 * state. UiEnabled requires the app to be in human interactive mode and no deployment to be
 * running. Load, Save and Deploy each AND their own flag with UiEnabled. The setters for UiEnabled
 * and DeployInProgress raise change notifications for every dependent property so that bindings
 * re-read them.
 */
using EvveVex.SmartDeployment.Clients.Common.WpfHelper;

namespace EvveVex.SmartDeployment.HypervWizard.ViewModel
{
    /// <summary>
    ///     View model for Hyper-V Wizard
    /// </summary>
    public class MainWindowViewModel : BindableBase
    {
        #region private fields
        private bool _uiEnabled = true;
        private bool _loadEnabled = true;
        private bool _saveEnabled = true;
        private bool _deployEnabled = true;
        private bool _deployInProgress;
        #endregion

        #region ctor
        public MainWindowViewModel()
        {
        }
        #endregion

        #region public properties bindable

        public bool UiEnabled
        {
            get => _uiEnabled && !_deployInProgress && App.IsHumanInteractiveMode;
            set
            {
                _uiEnabled = value;
                RaisePropertyChanged("UiEnabled");
                RaisePropertyChanged("LoadEnabled");
                RaisePropertyChanged("SaveEnabled");
                RaisePropertyChanged("DeployEnabled");
            }
        }

        public bool LoadEnabled
        {
            get => _loadEnabled && !_deployInProgress && UiEnabled;
            set
            {
                _loadEnabled = value;
                RaisePropertyChanged("LoadEnabled");
            }
        }
        public bool SaveEnabled
        {
            // Unlike Load and Deploy, this does not test _deployInProgress directly, but UiEnabled
            // does, so Save is also disabled while a deployment runs.
            get => _saveEnabled && UiEnabled;
            set
            {
                _saveEnabled = value;
                RaisePropertyChanged("SaveEnabled");
            }
        }
        public bool DeployEnabled
        {
            get => _deployEnabled && !_deployInProgress && UiEnabled;
            set
            {
                _deployEnabled = value;
                RaisePropertyChanged("DeployEnabled");
            }
        }
        public bool DeployInProgress
        {
            get => _deployInProgress;
            set
            {
                // Any change to the deployment state alters all four computed properties, so each
                // one is notified here.
                _deployInProgress = value;
                RaisePropertyChanged("DeployInProgress");
                RaisePropertyChanged("SaveEnabled");
                RaisePropertyChanged("DeployEnabled");
                RaisePropertyChanged("LoadEnabled");
                RaisePropertyChanged("UiEnabled");
            }
        }
        #endregion
    }
}
