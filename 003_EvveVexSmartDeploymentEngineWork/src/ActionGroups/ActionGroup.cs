/*
 * Splits a flat list of action trees into consecutive runs of the same kind (installation or
 * validation), then runs each run's pending operation actions in order through the shared driver.
 * Run logs each action, marks it in progress, fires the driver's started and completed events, and
 * stops early on cancellation, a reboot request or a subclass's terminating rule. A group fails if
 * any of its actions is bad. Subclasses widen which actions count as pending, which also changes
 * IsCompleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Workflow.Drivers;
using Action = EvveVex.SmartDeployment.Engine.Model.Action;

namespace EvveVex.SmartDeployment.Engine.Workflow.ActionGroups
{
    public abstract class ActionGroup
    {
        public static string _prevConfigurationData = string.Empty;
        public ActionDriver      ActionDriver   { get; set; }
        public List<NTree<Action>> Actions = new List<NTree<Action>>();
        internal ActionGroupRunResult RunResult;

        /// <summary>
        /// Base rule: only actions whose data is an OperationAction in Managed execution mode are
        /// pending, kept in the order of Actions.
        /// </summary>
        public virtual List<NTree<Action>> GetIncompletedActions()
        {
            return Actions
                .Where(a => a.Data is OperationAction && ((OperationAction) a.Data).ExecutionMode == OperationActionExecutionMode.Managed)
                .ToList();
        }

        /// <summary>
        /// Recomputed on each read from GetIncompletedActions, so overrides of that method change
        /// it too.
        /// </summary>
        public bool IsCompleted => GetIncompletedActions().Count == 0;
        /// <summary>
        /// Reflects the stored RunResult field; Run returns its result without storing it.
        /// </summary>
        public bool IsBad => RunResult == ActionGroupRunResult.Failed;

        #region Static Methods

        public static List<ActionGroup> FindGroups(ActionDriver actionDriver, List<NTree<Action>> actions)
        {
            var result        = new List<ActionGroup>();
            var prevActionType = ActionGroupType.None;
            ActionGroup group = null;

            foreach(var action in actions)
            {
                // A change of type from the previous action starts a new group; the previous type
                // starts as None.
                if(GetType(action) != prevActionType)
                {
                    group              = CreateGroup(GetType(action));
                    group.ActionDriver = actionDriver;

                    result.Add(group);
                }

                group.Actions.Add(action);
                prevActionType = GetType(action);
            }

            return result;
        }

        private static string getActionSummaryString(NTree<Action> action, OperationAction operationAction)
        {
            // Details are appended only when non-empty, so the summary otherwise ends at the
            // Result part.
            return string.Format("{0}, Status: {1}, Result: {2}", new object[] { action, operationAction.Status, operationAction.Result})
                   +
                   (string.IsNullOrEmpty(operationAction.Details) ? string.Empty : string.Format(", Details: {0}", operationAction.Details));
        }

        /// <summary>
        /// Returns Success at once when nothing is pending.
        /// </summary>
        public virtual ActionGroupRunResult Run(ActionResultArguments e)
        {
            if (!IsCompleted)
            {
                foreach (var action in GetIncompletedActions())
                {
                    var operationAction = action.Data as OperationAction;
                    Log.Write(string.Format("Action started: {0}", action));

                    // NotApplicable actions keep their status and result instead of being reset to
                    // InProgress and None.
                    if(operationAction.Result != OperationActionResult.NotApplicable)
                        operationAction.SetStatus(OperationActionStatus.InProgress, OperationActionResult.None);

                    ActionDriver.fireActionStarted(action);

                    var actionResult = operationAction.Do(e);

                    // Do may set e.Request; a cancel request ends the group as Success, without
                    // marking the action completed or firing the completed event.
                    if(e.Request == ActionResultRequest.CancelInstallation)
                        return ActionGroupRunResult.Success;

                    // The action is prepared for reboot and left uncompleted, the remaining
                    // actions are skipped, and the group reports RebootRequested.
                    if (actionResult == OperationActionResult.Reboot)
                    {
                        Log.Write("Reboot requested: " + getActionSummaryString(action, operationAction));
                        operationAction.PrepareReboot();
                        return ActionGroupRunResult.RebootRequested;
                    }

                    operationAction.SetStatus(OperationActionStatus.Completed, actionResult);
                    Log.Write("Action finished: " + getActionSummaryString(action, operationAction));
                    ActionDriver.fireActionCompleted(action, actionResult);

                    // Actions after a terminating one stay pending for a later run.
                    if (IsTerminating(action))
                        break;
                }

                // Failure is judged across every action in the group, including ones not run this
                // time.
                return Actions.Select(action => action.Data as OperationAction).Any(action => action.IsBad) ? ActionGroupRunResult.Failed : ActionGroupRunResult.Success;
            }

            return ActionGroupRunResult.Success;
        }

        /// <summary>
        /// The base never stops early; InstallationActionGroup stops after a bad action.
        /// </summary>
        public virtual bool IsTerminating(NTree<Action> action)
        {
            return false;
        }

        /// <summary>
        /// Null maps to None and any other data type to NotSupported.
        /// </summary>
        public static ActionGroupType GetType(NTree<Action> action)
        {
            if (action == null)
                return ActionGroupType.None;

            if (action.Data is InstallationAction)
                return ActionGroupType.Installation;

            if (action.Data is ValidationAction)
                return ActionGroupType.Validation;

            return ActionGroupType.NotSupported;
        }

        public static ActionGroup CreateGroup(ActionGroupType type)
        {
            switch (type)
            {
                case ActionGroupType.Installation:
                    return new InstallationActionGroup();
                case ActionGroupType.Validation:
                    return new ValidationActionGroup();
                default:
                    throw new NotSupportedException("Group type not supported");
            }
        }


        #endregion
    }

    public enum ActionGroupRunResult
    {
        None            = 0,
        Success         = 1,
        Failed          = 2,
        RebootRequested = 5
    }

    public enum ActionGroupType
    {
        None,
        Installation,
        Validation,
        NotSupported
    }
}
