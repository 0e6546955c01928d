using System.Windows;

namespace EvveVex.SmartDeployment.HypervWizard.View
{
    /// <summary>
    /// Interaction logic for NetworkConfigurationWindow.xaml
    /// </summary>
    public partial class NetworkConfigurationWindow : Window
    {
        /// <summary>
        /// Builds the window from its XAML.
        /// </summary>
        public NetworkConfigurationWindow()
        {
            InitializeComponent();
        }
    }
}
