using System.Windows;

namespace EvveVex.SmartDeployment.HypervWizard.View
{
    /// <summary>
    /// Interaction logic for DownloadWindow.xaml
    /// </summary>
    public partial class DownloadWindow : Window
    {
        /// <summary>
        /// Builds the window from its XAML.
        /// </summary>
        public DownloadWindow()
        {
            InitializeComponent();
        }
    }
}
