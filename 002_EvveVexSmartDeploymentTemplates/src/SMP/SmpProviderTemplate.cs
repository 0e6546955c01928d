/*
 * Builds the provider deployment template from two fragments, each created with this template as
 * its owner. Meta runs the SmpProvider resource through ApplyFragments, and SetMethods passes the
 * shared Configuration to the storage array fragment first and then to the provider node fragment.
 */
using EvveVex.SmartDeployment.Engine.Model;

namespace EvveVex.SmartDeployment.Templates.SMP
{
    public class SmpProviderTemplate : ActionTemplate<SmpProviderConfiguration>
    {
        public SmpProviderNodeTemplateFragment ProviderNodeFragment { get; private set; }

        public SmpStorageArrayTemplateFragment StorageArrayFragment { get; private set; }

        public SmpProviderTemplate()
        {
            this.ProviderNodeFragment = new SmpProviderNodeTemplateFragment(this);
            this.StorageArrayFragment = new SmpStorageArrayTemplateFragment(this);
        }

        public override string[] Meta => ApplyFragments(new[] { Resources.SmpProvider });

        public override void SetMethods()
        {
            this.StorageArrayFragment.AddArray(Configuration);
            this.ProviderNodeFragment.InstallNode(Configuration);
        }
    }
}
