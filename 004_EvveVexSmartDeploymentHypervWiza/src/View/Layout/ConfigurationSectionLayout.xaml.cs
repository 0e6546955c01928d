using System.Windows.Controls;

namespace EvveVex.SmartDeployment.HypervWizard.View.Layout
{
    /// <summary>
    /// Interaction logic for ConfigurationSectionLayout.xaml
    /// </summary>
    public partial class ConfigurationSectionLayout : UserControl
    {
        /// <summary>
        /// Builds the layout from its XAML.
        /// </summary>
        public ConfigurationSectionLayout()
        {
            InitializeComponent();
        }
    }
}
