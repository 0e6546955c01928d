using System;

namespace EvveVex.SmartDeployment.Engine.Workflow.Exceptions
{
    /// <summary>
    /// The engine's template has no step that runs the actions a controller asked for, or the
    /// engine cannot move to it.
    /// </summary>
    public class StepNotFoundException : InvalidOperationException
    {
        /// <summary>
        /// The exception with its message.
        /// </summary>
        public StepNotFoundException(string message) : base(message)
        {
        }
    }
}
