/*
 * Adds to the generic Stateable base a fixed reference to the engine, set once at construction and
 * never reassigned.
 */
using EvveVex.SmartDeployment.Engine.Workflow.States;

namespace EvveVex.SmartDeployment.Engine.Workflow.Drivers
{
    public abstract class DriverBase<O, S> : Stateable<O, S>
        where S : IState<O, S>, new()
        where O : Stateable<O, S>
    {
        public EngineBase Engine { get; }

        public DriverBase(EngineBase engine)
        {
            Engine = engine;
        }
    }
}
