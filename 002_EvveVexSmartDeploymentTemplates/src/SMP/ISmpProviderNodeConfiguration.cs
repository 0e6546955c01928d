/*
 * Node settings for an SMP provider install, adding a shared folder path to the deployment, node,
 * installer and EULA contracts.
 */
using EvveVex.SmartDeployment.Templates.Config;

namespace EvveVex.SmartDeployment.Templates.SMP
{
    public interface ISmpProviderNodeConfiguration : IDeploymentNodeConfiguration, INodeConfiguration, IInstallerConfiguration, IEulaConfiguration
    {
        string SharedFolder { get; set; }
    }
}
