using EvveVex.SmartDeployment.Engine.Model.Depot;

namespace EvveVex.SmartDeployment.Extensions.Selection
{
    /// <summary>
    /// What the wizard's selection offers and what it chose.
    /// </summary>
    public class HypervTemplateSelectionConfiguration
    {
        /// <summary>
        /// The depot's templates enabled on this machine, the heaviest first.
        /// </summary>
        public TemplateMetadata[] AvailableTemplates { get; set; } = new TemplateMetadata[0];

        /// <summary>
        /// The id of the template to open.
        /// </summary>
        public string TemplateId { get; set; }
    }
}
