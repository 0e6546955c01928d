/*
 * Validation groups rerun as a whole. If any managed action is pending, or any operation action
 * has not succeeded, every action is returned as pending; otherwise an empty list is returned.
 */
using System.Collections.Generic;
using System.Linq;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;

namespace EvveVex.SmartDeployment.Engine.Workflow.ActionGroups
{
    public class ValidationActionGroup: ActionGroup
    {
        public override List<NTree<Action>> GetIncompletedActions()
        {
            var incompletedActions = base.GetIncompletedActions();

            if (incompletedActions.Count != 0 ||
                Actions.Where(a => a.Data is OperationAction)
                       .Any(a => !((OperationAction) a.Data).IsSuccessful))
            {
                return Actions;
            }

            return incompletedActions;
        }
    }
}
