using System.Windows;
using System.Windows.Controls;
using EvveVex.SmartDeployment.HypervWizard.ViewModel;

namespace EvveVex.SmartDeployment.HypervWizard.View.Layout
{
    /// <summary>
    /// Interaction logic for UpdateTemplateLayout.xaml
    /// </summary>
    public partial class UpdateTemplateLayout : UserControl
    {
        /// <summary>
        /// Builds the layout from its XAML.
        /// </summary>
        public UpdateTemplateLayout()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A password box does not bind, so the entered password is handed to the view model.
        /// </summary>
        private void Password_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ((UpdateTemplateViewModel)DataContext).Password = ((PasswordBox)sender).SecurePassword;
        }
    }
}
