/*
 * Template for a base-OS cluster that also hosts file shares. SetMethods registers, in order:
 * cluster creation, disk-name validation under Cluster^Validate, the Cluster^GetFileServer and
 * Cluster^UpdateTemplate methods, and finally share and file-server creation. Both fragments are
 * built over this template and read the same TwoSharesConfiguration object held by Configuration,
 * so a change made in one step is seen by the others.
 */
using EvveVex.SmartDeployment.Templates.BaseOs;
using EvveVex.SmartDeployment.Templates.Cluster.TwoShares;

namespace EvveVex.SmartDeployment.Templates.Cluster.BaseOs.Share
{
    public class BaseOsShareTemplate : ActionTemplate<Configuration>
    {
        protected readonly BaseOsTemplateFragment BaseOsTemplate;
        protected TwoShares.TemplateFragment TwoSharesTemplate;

        public BaseOsShareTemplate()
        {
            BaseOsTemplate = new BaseOsTemplateFragment(this);
            TwoSharesTemplate = new TwoShares.TemplateFragment(this);
        }

        public override string[] Meta => ApplyFragments(Resources.BaseOsCluster_partial, Resources.BaseOsShare_partial);

        public override void SetMethods()
        {
            BaseOsTemplate.CreateCluster();

            //validate disks names
            TwoSharesTemplate.ValidateDisksNames("Cluster^Validate", Configuration.TwoSharesConfiguration);

            GetFileServer();

            UpdateTemplate();

            // Receives the same step name that UpdateTemplate registers below, along with the
            // shared share configuration.
            TwoSharesTemplate.TryCreateSharesAndFileServers("Cluster^UpdateTemplate", Configuration.TwoSharesConfiguration);
        }

        protected void GetFileServer()
        {
            SetMethod("Cluster^GetFileServer", p =>
            {
                var tsConfig = Configuration.TwoSharesConfiguration;
                // Each run overwrites the share's cluster node list with exactly the two servers'
                // hosts before the fragment reads the configuration.
                tsConfig.ShareConfiguration.ClusterNodes = new[] { Configuration.Server1.Host, Configuration.Server2.Host };
                TwoSharesTemplate.GetFileServerConfigMethod(tsConfig);
                return EvveVex.SmartDeployment.Engine.Model.OperationActionResult.Done;
            });
        }

        protected void UpdateTemplate()
        {
            SetMethod("Cluster^UpdateTemplate", p =>
            {
                // Passes both step names and the shared configuration to the fragment. The step
                // always reports Done, whatever the fragment call did.
                TwoSharesTemplate.UpdateTemplateMethod("Cluster^FileServer", "Cluster^UpdateTemplate", Configuration.TwoSharesConfiguration);
                return EvveVex.SmartDeployment.Engine.Model.OperationActionResult.Done;
            });
        }
    }
}
