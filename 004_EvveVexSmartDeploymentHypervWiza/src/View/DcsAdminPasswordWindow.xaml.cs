using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using EvveVex.SmartDeployment.HypervWizard.Helper;
using EvveVex.SmartDeployment.HypervWizard.ViewModel;

namespace EvveVex.SmartDeployment.HypervWizard.View
{
    /// <summary>
    /// Interaction logic for DcsAdminPasswordWindow.xaml
    /// </summary>
    public partial class DcsAdminPasswordWindow : Window, IMessageBoxService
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
            ViewModel.MessageBoxService = this;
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

        /// <summary>
        /// Shows a message owned by this window.
        /// </summary>
        public MessageBoxResult Show(string message, string caption)
        {
            return MessageBox.Show(this, message, caption);
        }

        /// <summary>
        /// Shows a message with the given buttons and image, owned by this window.
        /// </summary>
        public MessageBoxResult Show(string message, string caption, MessageBoxButton button, MessageBoxImage image)
        {
            return MessageBox.Show(this, message, caption, button, image);
        }
    }
}
