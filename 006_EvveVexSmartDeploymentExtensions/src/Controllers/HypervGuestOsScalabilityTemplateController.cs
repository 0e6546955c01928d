using System.Threading.Tasks;
using EvveVex.SmartDeployment.Templates.GuestOs;

namespace EvveVex.SmartDeployment.Extensions.Controllers
{
    /// <summary>
    /// Runs the addition of nodes to an existing deployment (HypervGuestOsScalabilityTemplate).
    /// </summary>
    public class HypervGuestOsScalabilityTemplateController : HypervGuestOsTemplateController<HypervGuestOsScalabilityConfiguration>
    {
        /// <summary>
        /// A controller of the scalability template that the engine holds.
        /// </summary>
        public HypervGuestOsScalabilityTemplateController(EngineController engineController) : base(engineController)
        {
        }

        /// <summary>
        /// Connects to the initial EvveVex server and discovers the existing deployment.
        /// </summary>
        public Task<StepRunResult> Discover() => RunCommandAsync(new[] { "Discover" });
    }
}
