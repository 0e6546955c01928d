/*
 * Overrides SetMethods on the VM node template to call BaseOsNodeTemplate's connectivity,
 * configuration and adapter steps in that order, without calling the base override.
 */
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs.VM;

namespace EvveVex.SmartDeployment.Templates.Test
{
    public class BaseOsVmNodeTestTemplate : BaseOsVmNodeTemplate
    {
        public override void SetMethods()
        {
            BaseOsNodeTemplate.CheckConnectivity();
            BaseOsNodeTemplate.GetConfiguration();
            BaseOsNodeTemplate.AdapterConfiguration();
        }
    }
}
