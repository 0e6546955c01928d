/*
 * States a step can be in: pending, running, passed or failed.
 */
namespace EvveVex.SmartDeployment.HypervWizard.ViewModel.Common
{
    public enum StepStatus
    {
        Pending,
        Running,
        Passed,
        Failed
    }
}
