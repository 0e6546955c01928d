/*
 * Delegate type for callbacks taking a single SinkBase argument.
 */
namespace EvveVex.SmartDeployment.Engine.Workflow.Sinks
{
    public delegate void SinkablePropertyDelegate(SinkBase sink);
}
