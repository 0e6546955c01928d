using System.Windows;

namespace EvveVex.SmartDeployment.HypervWizard.View
{
    /// <summary>
    /// Interaction logic for BunchOfHostsWindow.xaml
    /// </summary>
    public partial class BunchOfHostsWindow : Window
    {
        /// <summary>
        /// Builds the window from its XAML.
        /// </summary>
        public BunchOfHostsWindow()
        {
            InitializeComponent();
        }
    }
}
