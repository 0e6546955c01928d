using System.Windows;
using System.Windows.Controls;
using EvveVex.SmartDeployment.HypervWizard.ViewModel;
using EvveVex.SmartDeployment.HypervWizard.ViewModel.Template;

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

        /// <summary>
        /// The section closes the window once saved and shows its messages through it; closing
        /// the window drops the edits that were not saved.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var section = (ConfigurationSectionViewModel)DataContext;
            section.CloseAction = Close;
            section.MessageBoxService = new WindowMessageBoxService(this);
            Closing += section.SectionConfigurationWindow_Closing;
        }

        /// <summary>
        /// A password box does not bind, so the entered password is handed to the view model.
        /// </summary>
        private void VmPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ((VmConfigurationSectionViewModel)DataContext).VmPassword = ((PasswordBox)sender).SecurePassword;
        }

        /// <summary>
        /// Hands the DcsAdmin password to the view model.
        /// </summary>
        private void DcsAdminPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ((VmConfigurationSectionViewModel)DataContext).DcsAdminPassword = ((PasswordBox)sender).SecurePassword;
        }
    }
}
