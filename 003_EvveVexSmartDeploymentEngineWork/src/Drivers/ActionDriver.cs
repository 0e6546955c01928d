/*
 * Runs template operation actions on background threads and reports progress through events.
 * RunActionBlockAsync and RunParallelActionListsAsync both first use PrepareRunActionBlock to
 * group the operation actions and reset the incomplete ones on the calling thread. They then hand
 * the groups to runGroups on a pool thread, one block at a time or several lists in parallel.
 * While work runs, IsActionBlockRunning is true and each worker thread is registered in the
 * engine's _actionThreads map. When it finishes, Engine.CompleteAbort is called, the flag is
 * cleared and OnActionBlockCompleted is raised.
 */
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Common;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using EvveVex.SmartDeployment.Engine.Workflow.ActionGroups;
using System;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using Action = EvveVex.SmartDeployment.Engine.Model.Action;

namespace EvveVex.SmartDeployment.Engine.Workflow.Drivers
{
    public class ActionDriver : DriverBase<ActionDriver, States.EmptyState<ActionDriver>>
    {
        public delegate void ActionBlockStartedDelegate(List<NTree<Action>> actions);
        public delegate void ActionStartedDelegate(NTree<Action> action);
        public delegate void ActionCompletedDelegate(NTree<Action> action, OperationActionResult result);
        public delegate void ActionUpdatedDelegate(NTree<Action> action);
        public delegate void ActionBlockCompletedDelegate(ActionBlockRunResult result, ActionResultArguments e);

        /// <summary>
        /// Volatile because the pool thread clears this flag while other threads may be polling
        /// IsActionBlockRunning.
        /// </summary>
        private volatile bool m_isActionBlockRunning;

        public bool IsActionBlockRunning
        {
            get { return m_isActionBlockRunning; }
            private set { m_isActionBlockRunning = value; }
        }

        #region ActionBlockStarted
        public event ActionBlockStartedDelegate OnActionBlockStarted;

        void fireActionBlockStarted(List<NTree<Action>> actions)
        {
            FireEvent(OnActionBlockStarted, actions);
        }
        #endregion

        #region OnActionBlockCompleted
        public event ActionBlockCompletedDelegate OnActionBlockCompleted;

        void fireActionBlockCompleted(ActionBlockRunResult result, ActionResultArguments e)
        {
            FireEvent(OnActionBlockCompleted, result, e);
        }
        #endregion

        #region OnActionStarted
        public event ActionStartedDelegate OnActionStarted;

        internal void fireActionStarted(NTree<Action> action)
        {
            FireEvent(OnActionStarted, action);
        }
        #endregion

        #region OnActionCompleted
        public event ActionCompletedDelegate OnActionCompleted;

        internal void fireActionCompleted(NTree<Action> action, OperationActionResult result)
        {
            FireEvent(OnActionCompleted, action, result);
        }
        #endregion

        #region OnActionUpdated
        public event ActionUpdatedDelegate OnActionUpdated;

        public void FireActionUpdated(NTree<Action> action)
        {
            FireEvent(OnActionUpdated, action);
        }
        #endregion

        /// <summary>
        /// Read through the engine on each access, so it always reflects the template currently
        /// loaded.
        /// </summary>
        public NTree<Action> Actions => Engine.Template.Actions;

        public ActionDriver(EngineBase engine) : base(engine)
        {
        }

        /// <summary>
        /// Runs the groups in order on the current thread, stopping early on cancel, reboot request
        /// or the first bad group. The thread is kept in Engine._actionThreads for the duration,
        /// keyed by its managed id, and removed in the finally block whatever the outcome.
        /// </summary>
        private ActionBlockRunResult runGroups(List<ActionGroup> groups, ActionResultArguments e)
        {

            // AddOrUpdate replaces any entry left under the same id, so a reused pool thread never
            // keeps a stale Thread object.
            Engine._actionThreads.AddOrUpdate( Thread.CurrentThread.ManagedThreadId, 
                Thread.CurrentThread,
                (int key, Thread oldValue) =>
                {
                    return Thread.CurrentThread;
                });

            try
            {
                foreach (var group in groups)
                {
                    group.RunResult = group.Run(e);
                    // A cancel request reports Success, not Failed, and leaves the remaining
                    // groups unrun.
                    if (e.Request == ActionResultRequest.Cancel)
                        return ActionBlockRunResult.Success;

                    if (group.RunResult == ActionGroupRunResult.RebootRequested)
                        return ActionBlockRunResult.RebootRequested;

                    if (group.IsBad)
                        break;
                }
                // Failed if any group reports IsBad; for example, two good groups and one bad give
                // Failed.
                return groups.Any(group =>
                {
                    return group.IsBad;
                })
                ? ActionBlockRunResult.Failed
                : ActionBlockRunResult.Success;
            }
            catch (Exception ex)
            {
                Log.Write($"{nameof(runGroups)}: Exception {ex.Message}, threadid {Thread.CurrentThread.ManagedThreadId}");
                // Attempts to cancel a pending thread abort so the finally block and the caller's
                // completion steps still run; any failure of this call is swallowed.
                try
                {
                    Thread.ResetAbort();
                }
                catch { }
                return ActionBlockRunResult.Failed;
            }
            finally
            {
                Engine._actionThreads.TryRemove(Thread.CurrentThread.ManagedThreadId, out var threadToRemove);
            }

        }

        private class ActionBlockData
        {
            public List<ActionGroup> Groups;
            public List<NTree<Action>> IncompletedActions;
        }

        /// <summary>
        /// Filters the nodes down to distinct OperationAction nodes and drops groups that are
        /// already completed. Each remaining incomplete action is reset unless its result is
        /// Warning, which keeps warnings visible across reruns.
        /// </summary>
        private ActionBlockData PrepareRunActionBlock(List<NTree<Action>> actions)
        {
            var operationActions = actions.Distinct().Where(action => action.Data is OperationAction).ToList();
            var groups = ActionGroup.FindGroups(this, operationActions).Where(group => !group.IsCompleted).ToList();
            var incompletedActions = groups.SelectMany(group => group.GetIncompletedActions()).ToList();
            incompletedActions.ForEach(actionNode =>
            {
                var action = actionNode.Data as OperationAction;
                if (action.Result != OperationActionResult.Warning)
                    action.Reset();
            });
            return new ActionBlockData {  Groups = groups,  IncompletedActions = incompletedActions };
        }

        /// <summary>
        /// Preparation and resetting happen synchronously before returning. The run itself is
        /// queued, and the started and completed events fire even when there is nothing to do. The
        /// return value only says whether any incomplete action existed, not how the block ended.
        /// </summary>
        public bool RunActionBlockAsync(List<NTree<Action>> actions)
        {
            var data = PrepareRunActionBlock(actions);

            IsActionBlockRunning = true;

            ThreadPool.QueueUserWorkItem(state =>
            {
                var runResult = ActionBlockRunResult.Success;
                var e = new ActionResultArguments();

                fireActionBlockStarted( data.IncompletedActions);
                runResult = runGroups(data.Groups, e);

                Engine.CompleteAbort();
                IsActionBlockRunning = false;
                fireActionBlockCompleted(runResult, e);

            });
            // Evaluated right after queueing, before the block has necessarily started.
            return data.IncompletedActions.Count > 0;
        }

        public bool RunParallelActionListsAsync(List<List<NTree<Action>>> actionLists)
        {
            var actionListsData = actionLists.Select(PrepareRunActionBlock).ToList();
            var actionListCount = actionListsData.Count();
            // Raises both pool minimums to the list count so every list can get a thread at once;
            // with 5 lists and a minimum of 4 workers, both become 5.
            ThreadPool.GetMinThreads( out var minWorker, out var minIOC);
            if (minWorker < actionListCount)
                ThreadPool.SetMinThreads(actionListCount, actionListCount);
            IsActionBlockRunning = true;

            Task.Run(() =>
            {
                // Starts as Failed so that an exception escaping the parallel query reports
                // failure.
                var runResult = ActionBlockRunResult.Failed;
                var cancelRequested = false;
                try
                {
                    runResult = actionListsData
                        .AsParallel()
                        .WithExecutionMode(ParallelExecutionMode.ForceParallelism)
                        .WithDegreeOfParallelism(512)
                        .Select(actionData =>
                        {
                            fireActionBlockStarted(actionData.IncompletedActions);
                            var blockArgs = new ActionResultArguments();
                            var blockResult = runGroups(actionData.Groups, blockArgs);
                            // Written from several threads, but only ever set to true, so any one
                            // cancelling list is enough.
                            if (blockArgs.Request == ActionResultRequest.Cancel)
                                cancelRequested = true;
                            return blockResult;
                        })
                        .Aggregate(
                            ActionBlockRunResult.Success,
                            (acc, next) => 
                            (next == ActionBlockRunResult.Failed)
                                ? next
                                : ((next == ActionBlockRunResult.RebootRequested) && (acc == ActionBlockRunResult.Success))
                                    ? next
                                    : acc
                        );
                }
                catch (Exception ex)
                {
                    try
                    {
                        Log.Write("RunParallelActionListsAsync: Exception " + ex.Message);
                        Thread.ResetAbort();
                    }
                    catch { }
                }

                Engine.CompleteAbort();
                IsActionBlockRunning = false;
                // Completion is reported with fresh arguments; a cancel request from any list is
                // passed on.
                var e = new ActionResultArguments();
                if (cancelRequested)
                    e.Request = ActionResultRequest.Cancel;
                fireActionBlockCompleted(runResult, e);

            });
            return actionListsData.Sum(data => data.IncompletedActions.Count) > 0;
        }

        /// <summary>
        /// Returns the last matching node in AllNodes order, or null when no operation action
        /// matches.
        /// </summary>
        internal NTree<Action> FindOperationAction(Func<OperationAction, bool> predicate)
        {
            return Actions.AllNodes.LastOrDefault(action =>
            {
                var opAction = action.Data as OperationAction;
                return (opAction != null) ?
                    predicate(opAction)
                    : false;
            });
        }

        /// <summary>
        /// Gives the parent of the last started operation action, or the root when nothing has
        /// started yet.
        /// </summary>
        public NTree<Action> FindNodeForView()
        {
            var last = FindOperationAction(opAction => opAction.Status != OperationActionStatus.NotStarted);
            if (last != null)
                return last.Parent;
            else
                return Actions;
        }

        /// <summary>
        /// Fails with a message for non-operation nodes or actions with CanIgnore false; otherwise
        /// marks the action ignored and logs it.
        /// </summary>
        public ResultStruct IgnoreAction(NTree<Action> actionNode)
        {
            var action = actionNode.Data as OperationAction;
            if(action == null || !action.CanIgnore)
                return new ResultStruct { Result = false, Message = "This action cannot be ignored" };
            action.IgnoredStatus = OperationActionIgnoredStatus.Ignored;
            Log.Write(string.Format("Action ignored: {0}", action));
            return new ResultStruct { Result = true };
        }

    }
}
