using System;
using System.Linq;
using System.Threading.Tasks;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.Update;

namespace EvveVex.SmartDeployment.Extensions.Controllers
{
    /// <summary>
    /// Runs the update of a server group (UpdateTemplate) in the wizard's stages: connect and list
    /// the servers, the checks, the preparation, each server, and what follows. Before the step
    /// that checks the EULA or the DcsAdmin password runs, it asks for them.
    /// </summary>
    public class UpdateTemplateController : TemplateControllerBase
    {
        private const string EulaActionKey = "Execution^Eula^VerifyEulaAccepted";
        private const string DcsAdminPasswordActionKey = "Execution^AdditionalServices^VerifyDcsAdminPassword";
        private const string ServersActionKey = "Execution^Update";

        /// <summary>
        /// A controller of the update template that the engine holds.
        /// </summary>
        public UpdateTemplateController(EngineController engineController) : base(engineController)
        {
        }

        /// <summary>
        /// The EULA is about to be checked: accept it now if it may be.
        /// </summary>
        public event System.Action EulaAcceptanceRequested;

        /// <summary>
        /// The DcsAdmin password is about to be checked: give it now if it may be.
        /// </summary>
        public event System.Action DcsAdminPasswordRequested;

        /// <summary>
        /// The update's configuration.
        /// </summary>
        public UpdateConfiguration Configuration => (UpdateConfiguration)TemplateConfiguration;

        /// <summary>
        /// Connects to the initial server and lists the servers of its group.
        /// </summary>
        public Task<StepRunResult> Connect() => RunCommandAsync(new[] { "ServerGroup^Connectivity", "Validation^Update^CollectData" }, AskBeforeRun);

        /// <summary>
        /// Checks the servers and builds a step for each of them.
        /// </summary>
        public Task<StepRunResult> __PreUpdate_1() => RunCommandAsync(new[] { "GenerateExecutionFlow" }, AskBeforeRun);

        /// <summary>
        /// Runs the preparation before the first server: EULA, services, backups.
        /// </summary>
        public Task<StepRunResult> __PreUpdate_2() => RunCommandAsync(new[] { "Execution^Initialize" }, AskBeforeRun);

        /// <summary>
        /// Updates one server: its step of the execution.
        /// </summary>
        public Task<StepRunResult> UpdateServer(StorableServerData server) => RunCommandAsync(new[] { ServerKey(server) }, AskBeforeRun);

        /// <summary>
        /// Runs what follows the servers: the support bundle and the telemetry log.
        /// </summary>
        public Task<StepRunResult> PostUpdate() => RunCommandAsync(new[] { "GenerateSupportBundle", "TmyLog" }, AskBeforeRun);

        /// <summary>
        /// Whether the server's update has already restarted it (its run resumes after the reboot).
        /// </summary>
        public bool IsServerRebooted(StorableServerData server)
        {
            var node = EngineController.Engine.Template.Actions.TryFindByNameKey(ServerKey(server));
            return node != null && node.AllNodes.Where(action => action.Name == "Reboot").Select(action => action.Data).OfType<OperationAction>()
                .Any(action => action.Result == OperationActionResult.Rebooted || action.IsSuccessful);
        }

        /// <summary>
        /// The initial server may change until the update's execution starts.
        /// </summary>
        public bool CanEditInitialServer() => NotStarted("Execution");

        /// <summary>
        /// The servers' order may change until the first server's update starts.
        /// </summary>
        public bool CanEditUpdateOrder() => NotStarted(ServersActionKey);

        /// <summary>
        /// The EULA needs accepting and its check has not passed yet.
        /// </summary>
        public bool CanEditEulaAcceptance() => !Configuration.CanSkipEula && !Passed(EulaActionKey);

        /// <summary>
        /// The DcsAdmin password is needed and its check has not passed yet.
        /// </summary>
        public bool CanEditDcsAdminPassword() => !Configuration.SkipDcsAdminConfiguration && !Passed(DcsAdminPasswordActionKey);

        private static string ServerKey(StorableServerData server) => $"{ServersActionKey}^{server.Host}";

        private bool Passed(string actionKey)
        {
            return (EngineController.Engine.Template.Actions.TryFindByNameKey(actionKey)?.Data as OperationAction)?.IsSuccessful == true;
        }

        private void AskBeforeRun(NTree<Step> step)
        {
            var actions = EngineController.Engine.StepActionDriver.GetActionsForStep(step);
            if (actions.Any(action => EngineController.IsUnder(action, EulaActionKey)))
                EulaAcceptanceRequested?.Invoke();
            if (actions.Any(action => EngineController.IsUnder(action, DcsAdminPasswordActionKey)))
                DcsAdminPasswordRequested?.Invoke();
        }
    }
}
