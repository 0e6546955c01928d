/*
 * Runs the operation actions mapped to template steps, between StepDriver's selection and
 * ActionDriver's execution. RunActionsAsync records the selected step as RunningStep and then
 * starts one of two blocks: an immediate block for that step, or a deferred block over earlier
 * steps that trigger actions. RunStepsBlockAsync runs a block one step at a time and moves on from
 * ActionDriver's OnActionBlockCompleted event. Its block events set IsStepRunning, raise the step
 * events and, on success, select the next selectable step. ProcessInProgress and ProcessReboot
 * adjust action statuses and the selection from existing action results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Algorithms;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Workflow.Properties;
using EvveVex.SmartDeployment.Engine.Workflow.States;
using Action = EvveVex.SmartDeployment.Engine.Model.Action;

namespace EvveVex.SmartDeployment.Engine.Workflow.Drivers
{
    public class StepActionDriver : DriverBase<StepActionDriver, EmptyState<StepActionDriver>>
    {
        public delegate void StepStartedDelegate(NTree<Step> step);
        public delegate void StepCompletedDelegate(NTree<Step> step, ActionBlockRunResult result, ActionResultArguments e);
        
        public delegate void StepsBlockStartedDelegate(List<NTree<Step>> steps);
        public delegate void StepsBlockCompletedDelegate(List<NTree<Step>> steps, ActionBlockRunResult result,
            ActionResultArguments e);
        
        public delegate void StepInBlockStartedDelegate(NTree<Step> step, List<NTree<Action>> actions);        
        public delegate void StepInBlockParallelStartedDelegate(NTree<Step> step, List<List<NTree<Action>>> actionLists);
        public delegate void StepInBlockCompletedDelegate(NTree<Step> step, ActionBlockRunResult result, ActionResultArguments e);
        
        /// <summary>
        /// True from block start until the block completes or is cut short by a reboot or template
        /// request. Volatile, so readers on any thread see the latest write.
        /// </summary>
        private volatile bool _isStepRunning;
        /// <summary>
        /// The step selected at the last RunActionsAsync call. The block handlers report on it and
        /// advance from it, even if the selection changes meanwhile.
        /// </summary>
        private volatile NTree<Step> _runningStep;
        
        public bool IsStepRunning
        {
            get => _isStepRunning;
            private set => _isStepRunning = value;
        }

        public event StepStartedDelegate OnStepStarted;
        public event StepCompletedDelegate OnStepCompleted;

        public event StepsBlockStartedDelegate OnStepsBlockStarted;
        public event StepsBlockCompletedDelegate OnStepsBlockCompleted;

        public event StepInBlockStartedDelegate OnStepInBlockStarted;
        public event StepInBlockParallelStartedDelegate OnStepInBlockParallelStarted;
        public event StepInBlockCompletedDelegate OnStepInBlockCompleted;

        public NTree<Step> Steps => Engine.Template.Steps;
        public NTree<Action> Actions => Engine.Template.Actions;
        public StepActionMap StepActionMap => Engine.Template.StepActionMap;

        public StepDriver StepDriver => Engine.StepDriver;
        public ActionDriver ActionDriver => Engine.ActionDriver;

        public StepActionDriver(EngineBase engine) : base(engine)
        {
            // Added here, before any outside handler, so that these run first: event handlers are
            // invoked in subscription order.
            OnStepsBlockStarted += StepActionDriver_OnStepsBlockStarted;
            OnStepsBlockCompleted += StepActionDriver_OnStepsBlockCompleted;
        }
        
        public NTree<Step> RunningStep
        {
            get => _runningStep;
            private set => _runningStep = value;
        }

        public bool TriggersAction(NTree<Step> step)
        {
            return step.Data.TriggersAction;
        }

        public bool TriggersDeferredExecution(NTree<Step> step)
        {
            return step.Data.TriggersDeferredExecution;
        }

        public bool IsActionTime => !IsStepRunning && TriggersAction(StepDriver.SelectedStep);

        public List<NTree<Action>> GetActionsForStep(NTree<Step> step)
        {
            // Steps come from PreviousUntil with TriggersAction as the stop test. StepActionMap
            // returns the actions mapped to all of them, not only to this step.
            var stepsUpToStepWithAction = Steps.PreviousUntil(step, TriggersAction);

            return StepActionMap.GetActions(stepsUpToStepWithAction);
        }

        public bool RunActionsAsync()
        {
            // Set first because both run paths and the block handlers read it. The result is
            // ActionDriver's start result for the block's first step.
            RunningStep = StepDriver.SelectedStep;

            if (RunningStep.Data.TriggersDeferredExecution)
            {
                return RunDeferredActionsAsync();
            }

            return RunImmediateActionsAsync();
        }

        public void ProcessInProgress()
        {
            // The node list is copied before iterating. Every OperationAction still InProgress is
            // closed as Terminated, except one whose result is Rebooted, which ProcessReboot looks
            // for.
            Actions.AllNodes.ToList().ForEach(action =>
            {
                if (action.Data is OperationAction opAction)
                {
                    if (opAction.Status == OperationActionStatus.InProgress &&
                        opAction.Result != OperationActionResult.Rebooted)
                    {
                        opAction.SetStatus(OperationActionStatus.Finished, OperationActionResult.Terminated);
                        opAction.Details = (ActionDetails) Resources.Terminated;
                    }
                }
            });
        }

        public void ProcessReboot()
        {
            var rebootedAction = ActionDriver.FindOperationAction(opAction =>
                opAction.Result == OperationActionResult.Rebooted);

            if (rebootedAction == null) return;

            // An action mapped only to plain steps is run by the following step that triggers actions.
            var mappedSteps = StepActionMap.GetSteps(rebootedAction);
            // The first mapped step that triggers actions is preferred. Otherwise the next
            // triggering step after the first mapped step is used.
            var rebootedStep = mappedSteps.FirstOrDefault(TriggersAction)
                               ?? Steps.Next(mappedSteps.FirstOrDefault(), TriggersAction);

            if (rebootedStep == null) return;

            // Any action other than a deferred OperationAction is resumed from that step itself.
            if (!(rebootedAction.Data is OperationAction op) || !op.IsDeferred)
            {
                StepDriver.SelectedStep = rebootedStep;
                return;
            }

            var theNextStepAfterStepThatTriggeredTheAction = rebootedStep;

            // A deferred action resumes from the first step that triggers deferred execution,
            // checking rebootedStep itself first. If the walk reaches null, rebootedStep is kept.
            while (theNextStepAfterStepThatTriggeredTheAction != null &&
                   !theNextStepAfterStepThatTriggeredTheAction.Data.TriggersDeferredExecution)
            {
                theNextStepAfterStepThatTriggeredTheAction =
                    Steps.Next(theNextStepAfterStepThatTriggeredTheAction, null);
            }

            if (theNextStepAfterStepThatTriggeredTheAction != null)
            {
                rebootedStep = theNextStepAfterStepThatTriggeredTheAction;
            }

            StepDriver.SelectedStep = rebootedStep;
        }

        private void StepActionDriver_OnStepsBlockStarted(List<NTree<Step>> steps)
        {
            // Set before OnStepStarted so that subscribers already see the driver as busy. The
            // event reports RunningStep even when the block holds other steps.
            IsStepRunning = true;
            FireStepStarted(RunningStep);
        }

        private void StepActionDriver_OnStepsBlockCompleted(
            List<NTree<Step>> steps,
            ActionBlockRunResult result,
            ActionResultArguments e
        )
        {
            // Reached only when a block ends normally, because the reboot and template paths never
            // raise this event. On Success the selection moves past RunningStep.
            IsStepRunning = false;
            FireStepCompleted(RunningStep, result, e);

            if (result == ActionBlockRunResult.Success)
            {
                StepDriver.SelectedStep = StepDriver.NextSelectableStep(RunningStep);
            }
        }
        
        public bool IsStepEnabled(NTree<Step> step)
        {
            // Distinct drops actions mapped more than once. A step is disabled only when every one
            // of its operation actions succeeded and none is Deferred. Two successful immediate
            // actions give false; one failed action gives true.
            var opActions = StepActionMap
                .GetActions(step)
                .Distinct()
                .Where(a => a.Data is OperationAction)
                .Select(a => (OperationAction) a.Data)
                .ToArray();

            return !opActions.Any() || opActions.Any(a => !a.IsSuccessful) ||
                   opActions.Any(a => a.ExecutionMode == OperationActionExecutionMode.Deferred);
        }

        public bool IsBackEnabled => !StepDriver.IsFirst && !IsStepRunning;

        public bool IsNextEnabled => !StepDriver.IsLast && !IsStepRunning;

        private void FireStepStarted(NTree<Step> step)
        {
            FireEvent(OnStepStarted, step);
        }

        private void FireStepCompleted(NTree<Step> step, ActionBlockRunResult result, ActionResultArguments e)
        {
            FireEvent(OnStepCompleted, step, result, e);
        }

        private void FireStepsBlockStarted(List<NTree<Step>> steps)
        {
            FireEvent(OnStepsBlockStarted, steps);
        }

        private void FireStepsBlockCompleted(List<NTree<Step>> steps, ActionBlockRunResult result, ActionResultArguments e)
        {
            FireEvent(OnStepsBlockCompleted, steps, result, e);
        }

        private void FireStepInBlockStarted(NTree<Step> step, List<NTree<Action>> actions)
        {
            FireEvent(OnStepInBlockStarted, step, actions);
        }

        private void FireStepInBlockParallelStarted(NTree<Step> step, List<List<NTree<Action>>> actionLists)
        {
            FireEvent(OnStepInBlockParallelStarted, step, actionLists);
        }

        private void FireStepInBlockCompleted(NTree<Step> step, ActionBlockRunResult result, ActionResultArguments e)
        {
            FireEvent(OnStepInBlockCompleted, step, result, e);
        }

        private bool RunImmediateActionsAsync()
        {
            // Builds a one-step block of RunningStep's immediate operation actions. With
            // deferredRun false, execution modes and progress flags are left untouched.
            Log.Write($"Immediate actions started for step: {RunningStep}");

            Func<NTree<Action>, bool> actionsFilter = a => a.Data is OperationAction &&
                                                             ((OperationAction) a.Data).IsImmediate;

            return RunStepsBlockAsync(new List<NTree<Step>> {RunningStep}, actionsFilter, false);
        }
        
        private bool RunDeferredActionsAsync()
        {
            Log.Write($"Deferred actions execution started for step: {RunningStep}");

            Func<NTree<Action>, bool> actionsFilter = a => a.Data is OperationAction &&
                                                             ((OperationAction) a.Data).IsDeferred;

            // Only action-triggering steps gathered back to a step that triggers deferred
            // execution are kept. RunningStep is then removed if present.
            var triggeredDeferredActionSteps = Steps
                .PreviousUntil(RunningStep, TriggersDeferredExecution)
                .Where(TriggersAction)
                .ToList();
            
            triggeredDeferredActionSteps.Remove(RunningStep);

            // With no earlier step that triggers actions nothing deferred waits; an empty block on
            // the running step completes at once and moves on, as an immediate step without
            // actions does.
            if (triggeredDeferredActionSteps.Count == 0)
                return RunStepsBlockAsync(new List<NTree<Step>> { RunningStep }, a => false, false);
                
            // With deferredRun true, each step that succeeds switches its operation actions to
            // Immediate and hides its progress.
            return RunStepsBlockAsync(triggeredDeferredActionSteps, actionsFilter, true);
        }

        private bool RunStepsBlockAsync(
            List<NTree<Step>> steps, 
            Func<NTree<Action>, bool> actionsFilter, 
            bool deferredRun
        )
        {
            // Index shared by both closures. steps must not be empty, because steps[0] is read at
            // once.
            var currentSep = 0;

            Func<bool> runNextStep = () =>
            {
                var step = steps[currentSep];
                var actionDataFiltered = GetActionsForStep(step)
                    .Where(actionsFilter)
                    .ToList();

                FireStepInBlockStarted(step, actionDataFiltered);

                bool runInProgress;

                if (step.Data.Parallel)
                {
                    // For a parallel step, FindLargestGroups splits the filtered actions into
                    // lists, which ActionDriver runs in parallel.
                    var actionDataFilteredLists = NTreeAlgorithms.FindLargestGroups(actionDataFiltered);
                    FireStepInBlockParallelStarted(step, actionDataFilteredLists);

                    runInProgress = ActionDriver.RunParallelActionListsAsync(actionDataFilteredLists);
                }
                else
                {
                    runInProgress = ActionDriver.RunActionBlockAsync(actionDataFiltered);
                }

                return runInProgress;
            };

            void ActionBlockCompleted(ActionBlockRunResult result, ActionResultArguments e)
            {
                var step = steps[currentSep];

                // A reboot or template request ends the block at once. The handler is removed and
                // IsStepRunning is cleared, but no completed events fire, so the selection does
                // not advance.
                if (result == ActionBlockRunResult.RebootRequested ||
                    e.Request == ActionResultRequest.Template)
                {
                    ActionDriver.OnActionBlockCompleted -= ActionBlockCompleted;
                    IsStepRunning = false;

                    if (result == ActionBlockRunResult.RebootRequested)
                    {
                        Engine.RequestReboot();
                    }
                    else
                    {
                        Engine.RequestTemplateChange();
                    }
                }
                else
                {
                    FireStepInBlockCompleted(step, result, e);

                    if (result == ActionBlockRunResult.Success && deferredRun)
                    {
                        // All of the step's operation actions become Immediate, deferred or not,
                        // so IsStepEnabled stops counting them as Deferred.
                        step.Data.ShowProgress = false;

                        var actionDataFiltered = GetActionsForStep(step)
                            .Where(a => a.Data is OperationAction)
                            .ToList();

                        foreach (var action in actionDataFiltered)
                        {
                            ((OperationAction) (action).Data).ExecutionMode = OperationActionExecutionMode.Immediate;
                        }
                    }

                    // The block advances only on Success with steps left. With three steps,
                    // success at index 1 starts index 2, and success at index 2 ends the block.
                    // Any other result ends it with that result.
                    if (result == ActionBlockRunResult.Success && currentSep < steps.Count - 1)
                    {
                        currentSep++;
                        runNextStep();
                    }
                    else
                    {
                        // Removed before the completed event, so this finished block ignores
                        // completions from later runs.
                        ActionDriver.OnActionBlockCompleted -= ActionBlockCompleted;
                        FireStepsBlockCompleted(steps, result, e);
                        
                        if (result == ActionBlockRunResult.Success && deferredRun)
                        {
                            RunningStep.Data.ShowProgress = false;
                        }
                    }
                }
            }

            // Subscribed before the first start, so a completion raised during the start call is
            // still handled. OnStepsBlockStarted sets IsStepRunning before any action runs.
            ActionDriver.OnActionBlockCompleted += ActionBlockCompleted;

            FireStepsBlockStarted(steps);

            // Only the first step's start result is returned; the later steps start from
            // ActionBlockCompleted.
            return runNextStep();
        }
    }
}
