using System.Linq;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Workflow.Drivers;

namespace EvveVex.SmartDeployment.Extensions.Controllers
{
    /// <summary>
    /// What a step run through the engine gave: how its block ended and the actions that ran.
    /// </summary>
    public class StepRunResult
    {
        /// <summary>
        /// A result of the block's end and of the actions that ran in it.
        /// </summary>
        public StepRunResult(ActionBlockRunResult result, OperationAction[] actions, bool templateChanged)
        {
            Result = result;
            Actions = actions;
            TemplateChanged = templateChanged;
        }

        /// <summary>
        /// How the action block ended.
        /// </summary>
        public ActionBlockRunResult Result { get; }

        /// <summary>
        /// The operation actions that ran, in the order they started.
        /// </summary>
        public OperationAction[] Actions { get; }

        /// <summary>
        /// The run made the engine load another template (the selection's choice).
        /// </summary>
        public bool TemplateChanged { get; }

        /// <summary>
        /// The block failed, or one of its actions ended bad.
        /// </summary>
        public bool IsFaulted => Result == ActionBlockRunResult.Failed || Actions.Any(action => action.IsBad);
    }
}
