using System.Windows;
using EvveVex.SmartDeployment.HypervWizard.ViewModel.Template;

namespace EvveVex.SmartDeployment.HypervWizard.View.Template
{
    /// <summary>
    /// Interaction logic for SelectWinVersionWindow.xaml
    /// </summary>
    public partial class SelectWinVersionWindow : Window
    {
        /// <summary>
        /// Builds the window from its XAML.
        /// </summary>
        public SelectWinVersionWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Closes the dialog with a positive result once the version and type chosen go together.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (((SelectWinVersionViewModel)DataContext).CheckValidity())
            {
                DialogResult = true;
            }
        }
    }
}
