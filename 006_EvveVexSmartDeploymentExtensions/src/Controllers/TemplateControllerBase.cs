using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Model.Config;

namespace EvveVex.SmartDeployment.Extensions.Controllers
{
    /// <summary>
    /// Base of the controllers that run a template's steps through the engine. A command runs the
    /// step of the actions it names (see EngineController.FindStep) and tells the progress
    /// controllers when it starts and ends.
    /// </summary>
    public abstract class TemplateControllerBase
    {
        /// <summary>
        /// A controller of the template that the engine holds.
        /// </summary>
        protected TemplateControllerBase(EngineController engineController)
        {
            EngineController = engineController ?? throw new ArgumentNullException(nameof(engineController));
        }

        /// <summary>
        /// A command starts; the value is the number of operation actions its step runs.
        /// </summary>
        public event System.Action<int> CommandStarting;

        /// <summary>
        /// A command has ended.
        /// </summary>
        public event System.Action CommandCompleted;

        /// <summary>
        /// The engine's controller.
        /// </summary>
        public EngineController EngineController { get; }

        /// <summary>
        /// Every operation of the template has succeeded.
        /// </summary>
        public bool TemplateCompleted => EngineController.Engine.TemplateCompleted;

        /// <summary>
        /// The configuration of the template the engine holds.
        /// </summary>
        protected ConfigurationBase TemplateConfiguration => EngineController.Engine.Template.Configuration;

        /// <summary>
        /// Runs the step of the actions under the keys (the last of them, after the ones before).
        /// </summary>
        protected async Task<StepRunResult> RunCommandAsync(string[] actionKeys, System.Action<NTree<Step>> beforeRun = null)
        {
            var step = EngineController.FindStep(actionKeys);
            var template = EngineController.Engine.Template;
            CommandStarting?.Invoke(template.StepActionMap.GetActions(step).Count(action => action.Data is OperationAction));
            try
            {
                return await EngineController.RunStepAsync(step, beforeRun);
            }
            finally
            {
                CommandCompleted?.Invoke();
            }
        }

        /// <summary>
        /// Whether none of the operations under the key has started yet.
        /// </summary>
        protected bool NotStarted(string actionKey)
        {
            return Operations(actionKey).All(action => action.Status == OperationActionStatus.NotStarted);
        }

        /// <summary>
        /// The operations under the key; none if the template has no action of that key.
        /// </summary>
        protected IEnumerable<OperationAction> Operations(string actionKey)
        {
            var node = EngineController.Engine.Template.Actions.TryFindByNameKey(actionKey);
            return node == null ? Enumerable.Empty<OperationAction>() : node.AllNodes.Select(action => action.Data).OfType<OperationAction>();
        }
    }
}
