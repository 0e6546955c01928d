/*
 * Extends the VM template with an InstallTemplate fragment that the constructor builds from this
 * instance. SetMethods is limited to the connectivity, configuration and adapter steps of
 * BaseOsTemplateFragment, called in that order.
 */
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs.VM;
using EvveVex.SmartDeployment.Templates.Install;

namespace EvveVex.SmartDeployment.Templates.Test
{
    public class BaseOsVMTestTemplate : BaseOsVMTemplate
    {
        protected readonly TemplateFragment InstallTemplate;

        public BaseOsVMTestTemplate()
        {
            InstallTemplate = new TemplateFragment(this);
        }
        public override void SetMethods()
        {
            BaseOsTemplateFragment.CheckConnectivity();
            BaseOsTemplateFragment.GetConfiguration();
            BaseOsTemplateFragment.AdapterConfiguration();
        }
    }
}
