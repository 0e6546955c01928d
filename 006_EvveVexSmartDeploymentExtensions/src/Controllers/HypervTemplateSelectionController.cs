using System.Linq;
using System.Threading.Tasks;
using EvveVex.SmartDeployment.Extensions.Selection;
using SelectionConfiguration = EvveVex.SmartDeployment.Templates.Selection.Configuration;

namespace EvveVex.SmartDeployment.Extensions.Controllers
{
    /// <summary>
    /// Runs the depot's selection template: finds which templates are on offer, then opens the
    /// chosen one, which the engine loads in the selection's place.
    /// </summary>
    public class HypervTemplateSelectionController : TemplateControllerBase
    {
        /// <summary>
        /// A controller of the selection template that the engine holds.
        /// </summary>
        public HypervTemplateSelectionController(EngineController engineController) : base(engineController)
        {
        }

        /// <summary>
        /// The templates on offer and the one chosen.
        /// </summary>
        public HypervTemplateSelectionConfiguration Configuration { get; } = new HypervTemplateSelectionConfiguration();

        /// <summary>
        /// Runs the selection's filter, then lists the depot's enabled templates, the heaviest first.
        /// </summary>
        public async Task<StepRunResult> DiscoverOptions()
        {
            var result = await RunCommandAsync(new[] { "FilterTemplates" });
            Configuration.AvailableTemplates = EngineController.Engine.TemplateDepot.Templates
                .Where(metadata => metadata.Enabled)
                .OrderByDescending(metadata => metadata.Weight)
                .ToArray();
            return result;
        }

        /// <summary>
        /// Opens the template whose id Configuration.TemplateId holds; the engine then holds it.
        /// </summary>
        public Task<StepRunResult> Select()
        {
            ((SelectionConfiguration)TemplateConfiguration).TemplateId = Configuration.TemplateId;
            return RunCommandAsync(new[] { "OpenNewTemplate" });
        }
    }
}
