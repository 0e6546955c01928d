/*
 * Abstract base that the unattended settings classes derive from.
 */
namespace EvveVex.SmartDeployment.HypervWizard.Model
{
    public abstract class UnattendedBase
    {
        protected UnattendedBase()
        {

        }
    }
}
