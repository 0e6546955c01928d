/*
 * Deployment task that stores and restores exactly the fields inherited from DeploymentTask.
 */
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.Config;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public class VimDeploymentTask : DeploymentTask
    {
    }
}
