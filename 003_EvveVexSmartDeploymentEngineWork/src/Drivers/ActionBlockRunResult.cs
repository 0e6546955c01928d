/*
 * Outcome codes for running an action block; RebootRequested equals five.
 */
namespace EvveVex.SmartDeployment.Engine.Workflow.Drivers
{
    public enum ActionBlockRunResult
    {
        None            = 0,
        Failed          = 1,
        Success         = 2,
        RebootRequested = 5
    }
}
