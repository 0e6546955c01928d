/*
 * Overrides SetMethods so this share node template calls only the connectivity check,
 * configuration retrieval and adapter configuration of BaseOsNodeTemplate, in that order.
 */
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs.Share;

namespace EvveVex.SmartDeployment.Templates.Test
{
    public class BaseOsShareNodeTestTemplate : BaseOsShareNodeTemplate
    {
        public override void SetMethods()
        {
            BaseOsNodeTemplate.CheckConnectivity();
            BaseOsNodeTemplate.GetConfiguration();
            BaseOsNodeTemplate.AdapterConfiguration();
        }
    }
}
