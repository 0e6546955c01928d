using System;
using System.Collections.Generic;
using System.Linq;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;

namespace EvveVex.SmartDeployment.Extensions.Controllers
{
    /// <summary>
    /// The progress of a guest OS deployment's command: the share of its actions that have ended,
    /// the action that runs now (its caption is the task), and, for a parallel step, the progress
    /// of each list of actions that runs beside the others (a host's work).
    /// </summary>
    public class TemplateProgressController2
    {
        private readonly object _lock = new object();
        private int _actions;
        private int _actionsDone;
        private ParallelTask[] _parallelTasks = new ParallelTask[0];

        /// <summary>
        /// Follows the controller's commands and the engine's actions.
        /// </summary>
        public TemplateProgressController2(TemplateControllerBase controller)
        {
            controller.CommandStarting += OnCommandStarting;
            controller.EngineController.ActionStarting += OnActionStarting;
            controller.EngineController.ActionCompleted += OnActionCompleted;
            controller.EngineController.ParallelActionsStarting += OnParallelActionsStarting;
        }

        /// <summary>
        /// The progress changed; the value is 0 to 100.
        /// </summary>
        public event Action<double> ProgressChanged;

        /// <summary>
        /// Another action runs; the value is its caption.
        /// </summary>
        public event Action<string> TaskChanged;

        /// <summary>
        /// The lists of actions of the last parallel step, one a host.
        /// </summary>
        public ParallelTask[] ParallelTasks
        {
            get
            {
                lock (_lock)
                    return _parallelTasks;
            }
        }

        /// <summary>
        /// Starts again at 0, with no task.
        /// </summary>
        public void Reset()
        {
            lock (_lock)
            {
                _actions = _actionsDone = 0;
                _parallelTasks = new ParallelTask[0];
            }
            ProgressChanged?.Invoke(0);
            TaskChanged?.Invoke(string.Empty);
        }

        private void OnCommandStarting(int actionCount)
        {
            lock (_lock)
            {
                _actions = actionCount;
                _actionsDone = 0;
            }
        }

        private void OnParallelActionsStarting(NTree<Step> step, List<List<NTree<Engine.Model.Action>>> actionLists)
        {
            lock (_lock)
                _parallelTasks = actionLists.Select(list => new ParallelTask(list)).ToArray();
        }

        private void OnActionStarting(NTree<Engine.Model.Action> action)
        {
            TaskChanged?.Invoke(action.Data.Caption);
        }

        private void OnActionCompleted(NTree<Engine.Model.Action> action, OperationActionResult result)
        {
            double progress;
            lock (_lock)
            {
                _actionsDone++;
                progress = _actions == 0 ? 0 : Math.Min(100, _actionsDone * 100.0 / _actions);
            }
            ProgressChanged?.Invoke(progress);
        }
    }

    /// <summary>
    /// A list of actions that runs beside others: a host's work in a parallel step.
    /// </summary>
    public class ParallelTask
    {
        /// <summary>
        /// The task of the actions; its name is the caption of the container they share.
        /// </summary>
        public ParallelTask(IEnumerable<NTree<Engine.Model.Action>> actions)
        {
            var nodes = actions.ToList();
            Actions = nodes.Select(node => node.Data).OfType<OperationAction>().ToArray();
            var parent = nodes.FirstOrDefault()?.Parent;
            while (parent != null && !nodes.All(node => IsBelow(node, parent)))
                parent = parent.Parent;
            Name = parent == null || parent.IsRoot ? nodes.FirstOrDefault()?.Data.Caption : parent.Data.Caption;
        }

        /// <summary>
        /// The name of the task (its host).
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The task's operation actions, in the order they run.
        /// </summary>
        public OperationAction[] Actions { get; }

        /// <summary>
        /// The share of the actions that have ended, 0 to 100.
        /// </summary>
        public double Progress => Actions.Length == 0 ? 100 : Actions.Count(action => action.Status == OperationActionStatus.Completed) * 100.0 / Actions.Length;

        /// <summary>
        /// The first action that failed, else the last that has started, else the first.
        /// </summary>
        public OperationAction LastRunningOrFirstFailedAction =>
            Actions.FirstOrDefault(action => action.IsBad)
            ?? Actions.LastOrDefault(action => action.Status != OperationActionStatus.NotStarted)
            ?? Actions.FirstOrDefault();

        private static bool IsBelow(NTree<Engine.Model.Action> node, NTree<Engine.Model.Action> ancestor)
        {
            for (var parent = node.Parent; parent != null; parent = parent.Parent)
            {
                if (parent == ancestor)
                    return true;
            }
            return false;
        }
    }
}
