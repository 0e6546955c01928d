using System.Windows;

namespace EvveVex.SmartDeployment.HypervWizard.View.Template
{
    /// <summary>
    /// Interaction logic for SelectionWindow.xaml
    /// </summary>
    public partial class SelectionWindow : Window
    {
        /// <summary>
        /// Builds the window from its XAML.
        /// </summary>
        public SelectionWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Closes the dialog with a positive result.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
