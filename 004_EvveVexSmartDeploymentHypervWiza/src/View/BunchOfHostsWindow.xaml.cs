using System.Windows;
using System.Windows.Controls;
using EvveVex.SmartDeployment.HypervWizard.ViewModel;

namespace EvveVex.SmartDeployment.HypervWizard.View
{
    /// <summary>
    /// Interaction logic for BunchOfHostsWindow.xaml
    /// </summary>
    public partial class BunchOfHostsWindow : Window
    {
        /// <summary>
        /// Builds the window from its XAML and its view model, which closes the window once
        /// signed in and shows its errors through it.
        /// </summary>
        public BunchOfHostsWindow()
        {
            InitializeComponent();
            DataContext = new BunchOfHostsViewModel { CloseAction = Close, MessageBoxService = new WindowMessageBoxService(this) };
        }

        private BunchOfHostsViewModel ViewModel => (BunchOfHostsViewModel)DataContext;

        /// <summary>
        /// A password box does not bind, so the entered password is handed to the view model.
        /// </summary>
        private void ClusterPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ViewModel.ClusterPassword = ((PasswordBox)sender).SecurePassword;
        }

        /// <summary>
        /// Hands the EvveVex server's password to the view model.
        /// </summary>
        private void SsyPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ViewModel.SsyPassword = ((PasswordBox)sender).SecurePassword;
        }
    }
}
