/*
 * Base for sinks: it keeps the engine and raises a sink event, passing the sink itself, when the
 * event has subscribers.
 */
namespace EvveVex.SmartDeployment.Engine.Workflow.Sinks
{
    public abstract class SinkBase
    {
        public readonly EngineBase Engine;
        public SinkBase(EngineBase engine)
        {
            this.Engine = engine;
        }

        public void Invoke(SinkablePropertyDelegate evt)
        {
            if (evt != null)
                evt(this);
        }
    }
}
