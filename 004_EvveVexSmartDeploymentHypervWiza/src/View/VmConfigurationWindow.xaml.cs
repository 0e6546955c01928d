using System.Windows;

namespace EvveVex.SmartDeployment.HypervWizard.View
{
    /// <summary>
    /// Interaction logic for VmConfigurationWindow.xaml
    /// </summary>
    public partial class VmConfigurationWindow : Window
    {
        /// <summary>
        /// Builds the window from its XAML.
        /// </summary>
        public VmConfigurationWindow()
        {
            InitializeComponent();
        }
    }
}
