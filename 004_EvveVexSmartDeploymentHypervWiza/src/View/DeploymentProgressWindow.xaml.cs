using System.Windows;
using EvveVex.SmartDeployment.HypervWizard.ViewModel;

namespace EvveVex.SmartDeployment.HypervWizard.View
{
    /// <summary>
    /// Interaction logic for DeploymentProgressWindow.xaml
    /// </summary>
    public partial class DeploymentProgressWindow : Window
    {
        /// <summary>
        /// Builds the window from its XAML and its view model, which shows its messages through
        /// it.
        /// </summary>
        public DeploymentProgressWindow()
        {
            InitializeComponent();
            DataContext = new DeploymentProgressViewModel { CloseAction = Close, MessageBoxService = new WindowMessageBoxService(this) };
        }

        private DeploymentProgressViewModel ViewModel => (DeploymentProgressViewModel)DataContext;

        /// <summary>
        /// The deployment starts as soon as the window is shown.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ViewModel.StartDeployment();
        }

        /// <summary>
        /// While deploying, the button aborts the deployment (it is enabled then only when abort
        /// is offered); otherwise it closes the window.
        /// </summary>
        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            if (!ViewModel.IsDeployProgress)
            {
                Close();
                return;
            }

            ViewModel.AbortRequested = true;
            WizardController.GetInstance().EngineController.Engine.AbortActionThreads();
        }
    }
}
