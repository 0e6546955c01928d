using System.Windows;
using EvveVex.SmartDeployment.HypervWizard.ViewModel.Template;

namespace EvveVex.SmartDeployment.HypervWizard.View
{
    /// <summary>
    /// Interaction logic for NetworkConfigurationWindow.xaml
    /// </summary>
    public partial class NetworkConfigurationWindow : Window
    {
        /// <summary>
        /// Builds the window from its XAML.
        /// </summary>
        public NetworkConfigurationWindow()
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
    }
}
