using System;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;

namespace EvveVex.SmartDeployment.Extensions.Controllers
{
    /// <summary>
    /// The progress, 0 to 100, of a run of CommandCount commands of a controller: the commands
    /// ended, and the share of the running command's actions that have ended.
    /// </summary>
    public class TemplateProgressController
    {
        private readonly object _lock = new object();
        private int _commandsDone;
        private int _commandActions;
        private int _commandActionsDone;

        /// <summary>
        /// Follows the controller's commands and the engine's actions.
        /// </summary>
        public TemplateProgressController(TemplateControllerBase controller)
        {
            controller.CommandStarting += OnCommandStarting;
            controller.CommandCompleted += OnCommandCompleted;
            controller.EngineController.ActionCompleted += OnActionCompleted;
        }

        /// <summary>
        /// The progress changed; the value is 0 to 100.
        /// </summary>
        public event Action<double> ProgressChanged;

        /// <summary>
        /// The number of commands the run has.
        /// </summary>
        public int CommandCount { get; set; } = 1;

        /// <summary>
        /// The progress, 0 to 100.
        /// </summary>
        public double Progress { get; private set; }

        /// <summary>
        /// Starts a new run at 0.
        /// </summary>
        public void Reset()
        {
            lock (_lock)
            {
                _commandsDone = _commandActions = _commandActionsDone = 0;
            }
            Report();
        }

        private void OnCommandStarting(int actionCount)
        {
            lock (_lock)
            {
                _commandActions = actionCount;
                _commandActionsDone = 0;
            }
            Report();
        }

        private void OnCommandCompleted()
        {
            lock (_lock)
            {
                _commandsDone++;
                _commandActions = _commandActionsDone = 0;
            }
            Report();
        }

        private void OnActionCompleted(NTree<Engine.Model.Action> action, OperationActionResult result)
        {
            lock (_lock)
                _commandActionsDone++;
            Report();
        }

        private void Report()
        {
            lock (_lock)
            {
                var running = _commandActions == 0 ? 0 : Math.Min(1.0, (double)_commandActionsDone / _commandActions);
                Progress = Math.Min(100, (_commandsDone + running) * 100 / Math.Max(1, CommandCount));
            }
            ProgressChanged?.Invoke(Progress);
        }
    }
}
