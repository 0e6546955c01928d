using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Workflow;
using EvveVex.SmartDeployment.Engine.Workflow.Drivers;
using EvveVex.SmartDeployment.Engine.Workflow.Exceptions;

namespace EvveVex.SmartDeployment.Extensions.Controllers
{
    /// <summary>
    /// Drives an engine for the wizard: starts its loop, walks its steps with Next as a user
    /// would, runs the actions of a step and waits for them, and passes the actions' start and end
    /// on. One step run at a time.
    /// </summary>
    public class EngineController
    {
        private static readonly TimeSpan MoveTimeout = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan ExitTimeout = TimeSpan.FromSeconds(30);

        private readonly object _runLock = new object();
        private readonly ManualResetEventSlim _exited = new ManualResetEventSlim();
        private bool _started;

        /// <summary>
        /// A controller of the engine; Start runs it.
        /// </summary>
        public EngineController(EngineBase engine)
        {
            Engine = engine ?? throw new ArgumentNullException(nameof(engine));
            Engine.ActionDriver.OnActionStarted += action => ActionStarting?.Invoke(action);
            Engine.ActionDriver.OnActionCompleted += (action, result) => ActionCompleted?.Invoke(action, result);
            Engine.StepActionDriver.OnStepInBlockParallelStarted += (step, lists) => ParallelActionsStarting?.Invoke(step, lists);
            Engine.OnEngineExited += () => _exited.Set();
        }

        /// <summary>
        /// An action of the engine starts.
        /// </summary>
        public event ActionDriver.ActionStartedDelegate ActionStarting;

        /// <summary>
        /// An action of the engine has ended, with its result.
        /// </summary>
        public event ActionDriver.ActionCompletedDelegate ActionCompleted;

        /// <summary>
        /// A parallel step starts its lists of actions, each run beside the others.
        /// </summary>
        public event StepActionDriver.StepInBlockParallelStartedDelegate ParallelActionsStarting;

        /// <summary>
        /// The engine driven.
        /// </summary>
        public EngineBase Engine { get; }

        /// <summary>
        /// Actions of a step are running.
        /// </summary>
        public bool IsStepRunning => Engine.StepActionDriver.IsStepRunning;

        /// <summary>
        /// Loads the engine's first template (the depot's selection, if it has one) and starts the
        /// engine's loop.
        /// </summary>
        public void Start()
        {
            Engine.Start(Array.Empty<string>());
            _started = true;
        }

        /// <summary>
        /// Asks the engine's loop to end and waits for it.
        /// </summary>
        public void Exit()
        {
            if (!_started)
                return;
            Engine.RequestExit();
            if (!_exited.Wait(ExitTimeout))
                throw new TimeoutException("The engine did not exit.");
            _started = false;
        }

        /// <summary>
        /// The step that runs actions under the key (the action, or a container of it) and comes
        /// last of the keys given; the walk to it runs the steps before it. Deferred actions run
        /// with the next step that triggers deferred execution, so that step is the one.
        /// </summary>
        public NTree<Step> FindStep(params string[] actionKeys)
        {
            var template = Engine.Template;
            var found = template.Steps.AllNodes
                .Where(step => step.Data.TriggersAction || step.Data.TriggersDeferredExecution)
                .LastOrDefault(step => template.StepActionMap.GetActions(step).Any(action => actionKeys.Any(key => IsUnder(action, key))))
                ?? throw new StepNotFoundException($"The template {template} has no step that runs {string.Join(", ", actionKeys)}.");
            var operations = template.StepActionMap.GetActions(found).Where(action => actionKeys.Any(key => IsUnder(action, key)))
                .SelectMany(action => action.AllNodes).Select(action => action.Data).OfType<OperationAction>().ToList();
            if (operations.Count == 0 || !operations.All(operation => operation.IsDeferred))
                return found;
            return template.Steps.AllNodes.SkipWhile(step => step != found).FirstOrDefault(step => step.Data.TriggersDeferredExecution) ?? found;
        }

        /// <summary>
        /// Whether the action is the key's node or lies below it.
        /// </summary>
        public static bool IsUnder(NTree<Engine.Model.Action> action, string actionKey)
        {
            return action.NameKey == actionKey || action.NameKey.StartsWith(actionKey + NTree<Engine.Model.Action>.KeySeparator, StringComparison.Ordinal);
        }

        /// <summary>
        /// Moves the engine to the step, as the wizard's Next and step list do, and runs its actions.
        /// A step that is ahead is reached through the steps before it, whose actions run on the way;
        /// a failure there ends the run with that step's result. beforeRun is called before each
        /// step's actions start.
        /// </summary>
        public Task<StepRunResult> RunStepAsync(NTree<Step> step, Action<NTree<Step>> beforeRun = null)
        {
            return Task.Run(() => RunStep(step, beforeRun));
        }

        private StepRunResult RunStep(NTree<Step> target, Action<NTree<Step>> beforeRun)
        {
            lock (_runLock)
            {
                var steps = Engine.StepDriver;
                while (steps.SelectedStep != target && !steps.TrySelectStep(target))
                {
                    if (Engine.StepActionDriver.IsActionTime)
                    {
                        var passed = RunSelectedStep(beforeRun);
                        if (passed.IsFaulted || passed.TemplateChanged || passed.Result == ActionBlockRunResult.RebootRequested)
                            return passed;
                    }
                    else
                    {
                        MoveNext();
                    }
                }

                return RunSelectedStep(beforeRun);
            }
        }

        private void MoveNext()
        {
            var steps = Engine.StepDriver;
            if (!Engine.StepActionDriver.IsNextEnabled)
                throw new StepNotFoundException($"The engine cannot move on from the step {steps.SelectedStep}.");

            using (var moved = new ManualResetEventSlim())
            {
                StepDriver.StepChangedDelegate changed = oldStep => moved.Set();
                steps.OnSelectedStepChanged += changed;
                try
                {
                    Engine.Next();
                    if (!moved.Wait(MoveTimeout))
                        throw new TimeoutException($"The engine did not move on from the step {steps.SelectedStep}.");
                }
                finally
                {
                    steps.OnSelectedStepChanged -= changed;
                }
            }
        }

        private StepRunResult RunSelectedStep(Action<NTree<Step>> beforeRun)
        {
            var step = Engine.StepDriver.SelectedStep;
            if (!Engine.StepActionDriver.IsActionTime || !Engine.StepActionDriver.IsNextEnabled)
                throw new StepNotFoundException($"The step {step} has no actions the engine can run now.");

            beforeRun?.Invoke(step);

            var started = new List<OperationAction>();
            var result = ActionBlockRunResult.Success;
            var templateChanged = false;
            string message = null;

            using (var done = new ManualResetEventSlim())
            {
                ActionDriver.ActionStartedDelegate actionStarted = action =>
                {
                    lock (started)
                        started.Add((OperationAction)action.Data);
                };
                StepActionDriver.StepsBlockCompletedDelegate blockCompleted = (blockSteps, blockResult, e) =>
                {
                    result = blockResult;
                    done.Set();
                };
                ActionDriver.ActionBlockCompletedDelegate rebooting = (blockResult, e) =>
                {
                    if (blockResult == ActionBlockRunResult.RebootRequested)
                    {
                        result = blockResult;
                        done.Set();
                    }
                };
                EngineBase.OnTemplateLoadedDelegate loaded = isNew =>
                {
                    templateChanged = true;
                    done.Set();
                };
                EngineBase.OnShowMessageDelegate refused = text =>
                {
                    message = text;
                    done.Set();
                };

                Engine.ActionDriver.OnActionStarted += actionStarted;
                Engine.StepActionDriver.OnStepsBlockCompleted += blockCompleted;
                Engine.ActionDriver.OnActionBlockCompleted += rebooting;
                Engine.OnTemplateLoaded += loaded;
                Engine.OnShowMessage += refused;
                try
                {
                    Engine.Next();
                    done.Wait();
                }
                finally
                {
                    Engine.ActionDriver.OnActionStarted -= actionStarted;
                    Engine.StepActionDriver.OnStepsBlockCompleted -= blockCompleted;
                    Engine.ActionDriver.OnActionBlockCompleted -= rebooting;
                    Engine.OnTemplateLoaded -= loaded;
                    Engine.OnShowMessage -= refused;
                }
            }

            if (message != null)
                throw new InvalidOperationException(message);

            lock (started)
                return new StepRunResult(result, started.Distinct().ToArray(), templateChanged);
        }
    }
}
