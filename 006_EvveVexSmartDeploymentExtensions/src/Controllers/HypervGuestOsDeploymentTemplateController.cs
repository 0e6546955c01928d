using EvveVex.SmartDeployment.Templates.GuestOs;

namespace EvveVex.SmartDeployment.Extensions.Controllers
{
    /// <summary>
    /// Runs the deployment of a new cluster of EvveVex virtual machines (HypervGuestOsDeploymentTemplate).
    /// </summary>
    public class HypervGuestOsDeploymentTemplateController : HypervGuestOsTemplateController<HypervGuestOsDeploymentConfiguration>
    {
        /// <summary>
        /// A controller of the deployment template that the engine holds.
        /// </summary>
        public HypervGuestOsDeploymentTemplateController(EngineController engineController) : base(engineController)
        {
        }
    }
}
