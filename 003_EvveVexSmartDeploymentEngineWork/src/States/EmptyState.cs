namespace EvveVex.SmartDeployment.Engine.Workflow.States
{
    /// <summary>
    /// The state of an object that keeps none: nothing is taken and nothing is given back.
    /// </summary>
    public class EmptyState<O> : IState<O, EmptyState<O>>
    {
        public EmptyState<O> ToState(O obj)
        {
            return this;
        }

        public void FromState(O obj)
        {
        }
    }
}
