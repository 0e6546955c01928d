using System.Windows;

namespace EvveVex.SmartDeployment.HypervWizard.View
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        /// <summary>
        /// Builds the window from its XAML.
        /// </summary>
        public AboutWindow()
        {
            InitializeComponent();
        }
    }
}
