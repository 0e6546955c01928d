using System.Linq;
using System.Threading.Tasks;
using EvveVex.SmartDeployment.Engine.Model.Config;

namespace EvveVex.SmartDeployment.Extensions.Controllers
{
    /// <summary>
    /// Runs the commands of a Hyper-V guest OS template, by the action containers its methods are
    /// bound to (LoadXmlConfiguration, QueryData, BuildWorkflow, Deploy and ConfigureHvsan).
    /// </summary>
    public abstract class HypervGuestOsTemplateController<T> : TemplateControllerBase, IHypervGuestOsTemplateController
        where T : ConfigurationBase
    {
        /// <summary>
        /// A controller of the guest OS template that the engine holds.
        /// </summary>
        protected HypervGuestOsTemplateController(EngineController engineController) : base(engineController)
        {
        }

        /// <summary>
        /// The template's configuration.
        /// </summary>
        public T Configuration => (T)TemplateConfiguration;

        /// <inheritdoc />
        /// <remarks>
        /// The engine runs only unfinished actions, so each load makes the load's actions not
        /// started again before they run: every load reads its own file.
        /// </remarks>
        public Task<StepRunResult> LoadXmlConfiguration() => RunCommandAsync(new[] { "LoadXmlConfiguration" },
            step => Operations("LoadXmlConfiguration").ToList().ForEach(action => action.Reset()));

        /// <inheritdoc />
        public Task<StepRunResult> QueryData() => RunCommandAsync(new[] { "QueryData" });

        /// <inheritdoc />
        public Task<StepRunResult> BuildWorkflow() => RunCommandAsync(new[] { "BuildWorkflow" });

        /// <inheritdoc />
        public Task<StepRunResult> Deploy() => RunCommandAsync(new[] { "Deploy", "ConfigureHvsan" });

        /// <inheritdoc />
        public bool CanEditVmResources() => NotStarted("Deploy");
    }
}
