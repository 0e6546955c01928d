using System.Collections.Generic;
using System.Linq;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;

namespace EvveVex.SmartDeployment.Engine.Workflow.ActionGroups
{
    public class InstallationActionGroup: ActionGroup
    {
        /// <summary>
        /// Besides managed steps, any step that has not succeeded is retried; they run in the
        /// group's order.
        /// </summary>
        public override List<NTree<Action>> GetIncompletedActions()
        {
            var incompleted = base.GetIncompletedActions()
                       .Concat(Actions.Where(a => a.Data is OperationAction && !((OperationAction)a.Data).IsSuccessful))
                       .ToList();
            return Actions.Where(incompleted.Contains).ToList();
        }

        /// <summary>
        /// Stops the group after the first installation step that ends bad, leaving later steps
        /// unrun.
        /// </summary>
        public override bool IsTerminating(NTree<Action> action)
        {
            return ((OperationAction) action.Data).IsBad;
        }
    }
}
