using System.Windows;

namespace EvveVex.SmartDeployment.HypervWizard.View
{
    /// <summary>
    /// Interaction logic for DeploymentProgressWindow.xaml
    /// </summary>
    public partial class DeploymentProgressWindow : Window
    {
        /// <summary>
        /// Builds the window from its XAML.
        /// </summary>
        public DeploymentProgressWindow()
        {
            InitializeComponent();
        }
    }
}
