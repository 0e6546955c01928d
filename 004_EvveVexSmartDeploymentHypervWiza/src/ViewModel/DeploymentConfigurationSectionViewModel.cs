/*
 * Builds one instance of each section view model type listed in _viewMap, in list order (host,
 * network, VM). Each instance receives the dialog and message box services given to the
 * constructor, and the result is published through the static SectionsViewModel array.
 */
using System;
using System.Linq;
using EvveVex.SmartDeployment.Clients.Common.WpfHelper;
using EvveVex.SmartDeployment.HypervWizard.Helper;
using EvveVex.SmartDeployment.HypervWizard.ViewModel.Template;

namespace EvveVex.SmartDeployment.HypervWizard.ViewModel
{
    /// <summary>
    /// Deployment configuration section container.
    /// </summary>
    public class DeploymentConfigurationSectionViewModel: BindableBase
    {
        private readonly IDialogService _dialogService;
        private readonly IMessageBoxService _messageBoxService;

        public DeploymentConfigurationSectionViewModel(IDialogService dialogService, IMessageBoxService messageBoxService)
        {
            _dialogService = dialogService;
            _messageBoxService = messageBoxService;
            Initialize();
        }

        /// <summary>
        /// Static, so the array is shared by every caller, and each new instance of this class
        /// replaces it with freshly created sections.
        /// </summary>
        public static ConfigurationSectionViewModel[] SectionsViewModel { get; private set; }

        private readonly Type[] _viewMap = new Type[]{
            typeof(HostConfigurationSectionViewModel),
            typeof(NetworkConfigurationSectionViewModel),
            typeof(VmConfigurationSectionViewModel),
        };

        private void Initialize()
        {
            SectionsViewModel = _viewMap
                .Select(item =>
                {
                    // Each listed type needs a public parameterless constructor and must derive
                    // from ConfigurationSectionViewModel, or CreateInstance or the cast throws.
                    var viewModel = (ConfigurationSectionViewModel)Activator.CreateInstance(item);
                    viewModel.MainDialogService = _dialogService;
                    viewModel.MainMessageBoxService = _messageBoxService;

                    return viewModel;
                })
                .ToArray();
        }
    }
}
