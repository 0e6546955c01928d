/*
 * Overrides SetMethods to place this template's own GetConfiguration call between
 * BaseOsNodeTemplateFragment's connectivity check and adapter configuration.
 */
using EvveVex.SmartDeployment.Templates.SSV.HAPairAdd;

namespace EvveVex.SmartDeployment.Templates.Test
{
    public class HAPairAddTestTemplate : HAPairAddTemplate
    {
        public override void SetMethods()
        {
            BaseOsNodeTemplateFragment.CheckConnectivity();
            GetConfiguration();
            BaseOsNodeTemplateFragment.AdapterConfiguration();
        }
    }
}
