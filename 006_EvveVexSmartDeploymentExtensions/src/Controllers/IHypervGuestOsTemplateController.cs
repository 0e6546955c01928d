using System.Threading.Tasks;

namespace EvveVex.SmartDeployment.Extensions.Controllers
{
    /// <summary>
    /// The commands of a Hyper-V guest OS template that the wizard runs, each a step of the
    /// template run through the engine.
    /// </summary>
    public interface IHypervGuestOsTemplateController
    {
        /// <summary>
        /// Reads the configuration's XML file into it.
        /// </summary>
        Task<StepRunResult> LoadXmlConfiguration();

        /// <summary>
        /// Connects to the hosts (the cluster or each host) and queries them.
        /// </summary>
        Task<StepRunResult> QueryData();

        /// <summary>
        /// Validates the configuration and builds the deployment's actions from it.
        /// </summary>
        Task<StepRunResult> BuildWorkflow();

        /// <summary>
        /// Deploys the virtual machines and configures the EvveVex servers on them.
        /// </summary>
        Task<StepRunResult> Deploy();

        /// <summary>
        /// Whether the virtual machines' resources may still change: the deployment has not
        /// started.
        /// </summary>
        bool CanEditVmResources();
    }
}
