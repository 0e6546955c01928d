using System.ComponentModel;
using System.Windows;
using EvveVex.SmartDeployment.HypervWizard.ViewModel;

namespace EvveVex.SmartDeployment.HypervWizard.View
{
    /// <summary>
    /// Interaction logic for DownloadWindow.xaml
    /// </summary>
    public partial class DownloadWindow : Window
    {
        /// <summary>
        /// Builds the window from its XAML and its view model, which closes the window when the
        /// download ends and shows its messages through it.
        /// </summary>
        public DownloadWindow()
        {
            InitializeComponent();
            DataContext = new DownloadViewModel { CloseAction = Close, MessageBoxService = new WindowMessageBoxService(this) };
        }

        private DownloadViewModel ViewModel => (DownloadViewModel)DataContext;

        /// <summary>
        /// The download starts as soon as the window is shown.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            await ViewModel.DownloadFilesAsync();
        }

        /// <summary>
        /// Closing the window stops the file being downloaded.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            ViewModel.Downloader?.Cancel();
        }
    }
}
