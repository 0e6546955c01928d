using System.Windows;

namespace EvveVex.SmartDeployment.HypervWizard.View
{
    /// <summary>
    /// Interaction logic for LoginWindow.xaml
    /// </summary>
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Builds the window from its XAML.
        /// </summary>
        public LoginWindow()
        {
            InitializeComponent();
        }
    }
}
