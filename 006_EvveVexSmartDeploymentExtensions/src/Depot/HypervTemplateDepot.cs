using EvveVex.SmartDeployment.Engine.Model.Depot;
using EvveVex.SmartDeployment.Templates.GuestOs;
using EvveVex.SmartDeployment.Templates.Selection;
using EvveVex.SmartDeployment.Templates.Update;

namespace EvveVex.SmartDeployment.Extensions.Depot
{
    /// <summary>
    /// The templates of the Hyper-V wizard's scenarios (deploy a cluster, add nodes, update) and
    /// the selection template that opens one of them.
    /// </summary>
    public class HypervTemplateDepot : TemplateDepot
    {
        private readonly TemplateMetadata[] _templates =
        {
            new TemplateMetadata { Type = typeof(HypervGuestOsDeploymentTemplate) },
            new TemplateMetadata { Type = typeof(HypervGuestOsScalabilityTemplate) },
            new TemplateMetadata { Type = typeof(UpdateTemplate) }
        };

        private readonly TemplateMetadata _selection = new TemplateMetadata { Type = typeof(SelectionTemplate) };

        /// <inheritdoc />
        public override TemplateMetadata[] Templates => _templates;

        /// <inheritdoc />
        public override TemplateMetadata SelectionTemplate => _selection;
    }
}
