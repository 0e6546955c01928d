/*
 * Generic contract: ToState builds an S from an O, and FromState takes an O.
 */
namespace EvveVex.SmartDeployment.Engine.Workflow.States
{
    public interface IState<O, S>
    {
        S ToState(O obj);
        void FromState(O obj);
    }
}
