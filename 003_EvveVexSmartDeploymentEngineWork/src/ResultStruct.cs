/*
 * Pairs a success flag with a message describing an outcome.
 */
namespace EvveVex.SmartDeployment.Engine.Workflow
{
    public struct ResultStruct
    {
        public bool   Result;
        public string Message;
    }
}
