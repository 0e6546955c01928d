/*
 * Replaces the share template's SetMethods with three calls: configuration retrieval and adapter
 * configuration on BaseOsTemplate, then UpdateTemplate.
 */
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs.Share;

namespace EvveVex.SmartDeployment.Templates.Test
{
    public class BaseOsShareTestTemplate : BaseOsShareTemplate
    {
        public override void SetMethods()
        {
            BaseOsTemplate.GetConfiguration();
            BaseOsTemplate.AdapterConfiguration();
            UpdateTemplate();
        }
    }
}
