using System.Windows;

namespace EvveVex.SmartDeployment.HypervWizard.View
{
    /// <summary>
    /// Interaction logic for HostConfigurationWindow.xaml
    /// </summary>
    public partial class HostConfigurationWindow : Window
    {
        /// <summary>
        /// Builds the window from its XAML.
        /// </summary>
        public HostConfigurationWindow()
        {
            InitializeComponent();
        }
    }
}
