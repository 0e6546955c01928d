/*
 * Defines a cluster-node template and the node configuration it runs with. The meta is built from
 * two resource fragments. SetMethods binds the create-cluster-node step, the Hyper-V install step
 * and the Hyper-V service dependency step, in that order. The configuration limits the server
 * steps to the single-server names, which decides which dependency steps get bound.
 */
namespace EvveVex.SmartDeployment.Templates.Cluster.BaseOs.VM
{
    using EvveVex.SmartDeployment.Actions.Installation;
    using EvveVex.SmartDeployment.Actions.Validation;
    using EvveVex.SmartDeployment.Common.Entity;
    using EvveVex.SmartDeployment.Engine.Model;
    using EvveVex.SmartDeployment.Engine.Model.Config;
    using EvveVex.SmartDeployment.Templates.BaseOs;
    using EvveVex.SmartDeployment.Templates.Helpers;

    public class BaseOsVmNodeTemplate : ActionTemplate<BaseOsVmNodeConfiguration>
    {
        protected readonly BaseOsNodeTemplateFragment BaseOsNodeTemplate;
        protected readonly BaseOsVmTemplateFragment BaseOsVmTemplateFragment;

        public BaseOsVmNodeTemplate()
        {
            BaseOsNodeTemplate = new BaseOsNodeTemplateFragment(this);
            BaseOsVmTemplateFragment = new BaseOsVmTemplateFragment(this);
        }

        public override string[] Meta => ApplyFragments(Resources.BaseOsClusterNode_partial, Resources.BaseOsVMNode_partial);

        public override void SetMethods()
        {
            BaseOsNodeTemplate.CreateClusterNode();
            BaseOsNodeTemplate.InstallHypervFeature();
            BaseOsVmTemplateFragment.ConfigureHypervDependencies(Configuration);
        }
    }

    public class BaseOsVmNodeConfiguration : Configuration
    {
        public BaseOsVmNodeConfiguration()
        {
            // ConfigureHypervDependencies loops over ServerSteps, so this choice decides which
            // per-server dependency steps exist.
            ServerSteps = StepProperties.SingleServerStepNames;
        }

        public override ConfigurationReport GetSummary(string summaryName)
        {
            var summary = new ConfigurationReport();

            // The summary name is ignored, and only the first item of the base summary for an
            // empty name is kept, so indexing needs the base to return at least one item.
            summary.Items.Add(base.GetSummary("").Items[0]);
            summary.Items.Add(new ConfigurationReportItem
            {
                Name = ConfigurationBase.CLUSTER_NAME,
                Description = ClusterName
            });
            summary.Items.Add(new ConfigurationReportItem
            {
                Name = ConfigurationBase.SERVERGROUP,
                Description = Server2.Host,
            });
            summary.Items.Add(new ConfigurationReportItem
            {
                Name = ConfigurationBase.ISCSI_AUTO_LOGIN,
                Description = DisableAutoLogin ? "Disabled" : "Enabled"
            });

            return summary;
        }

    }
}
