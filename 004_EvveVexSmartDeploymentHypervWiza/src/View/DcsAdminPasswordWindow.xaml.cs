using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using EvveVex.SmartDeployment.HypervWizard.ViewModel;

namespace EvveVex.SmartDeployment.HypervWizard.View
{
    /// <summary>
    /// Interaction logic for DcsAdminPasswordWindow.xaml
    /// </summary>
    public partial class DcsAdminPasswordWindow : Window
    {
        /// <summary>
        /// Builds the window from its XAML.
        /// </summary>
        public DcsAdminPasswordWindow()
        {
            InitializeComponent();
        }

        private DcsAdminConfigurationViewModel ViewModel => (DcsAdminConfigurationViewModel)DataContext;

        /// <summary>
        /// The view model closes the window and shows its messages through it, so both are
        /// handed over before anything can be saved.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ViewModel.CloseAction = Close;
            ViewModel.MessageBoxService = new WindowMessageBoxService(this);
        }

        /// <summary>
        /// The window closes only once the view model has saved the configuration.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = !ViewModel.CanClose;
        }

        /// <summary>
        /// A password box does not bind, so the entered password is handed to the view model.
        /// </summary>
        private void Password_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ViewModel.Password = ((PasswordBox)sender).SecurePassword;
        }

        /// <summary>
        /// Hands the repeated password to the view model.
        /// </summary>
        private void RepeatPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ViewModel.RepeatPassword = ((PasswordBox)sender).SecurePassword;
        }
    }
}
