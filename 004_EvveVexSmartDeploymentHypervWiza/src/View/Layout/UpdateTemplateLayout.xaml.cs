using System.Windows.Controls;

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
    }
}
