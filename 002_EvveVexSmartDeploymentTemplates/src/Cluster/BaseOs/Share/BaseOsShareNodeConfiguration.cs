/*
 * Configuration for one node joining a base-OS share cluster. The constructor limits the node to
 * the single-server step names. GetSummary builds a four-item report from the settings inherited
 * from the share cluster configuration.
 */
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Templates.Helpers;

namespace EvveVex.SmartDeployment.Templates.Cluster.BaseOs.Share
{
    public class BaseOsShareNodeConfiguration : Configuration
    {
        public BaseOsShareNodeConfiguration()
        {
            // ServerSteps is replaced outright, so only the single-server step names apply to this
            // node.
            ServerSteps = StepProperties.SingleServerStepNames;
        }
        
        /// <summary>
        /// summaryName is never read. The base report is always requested with an empty name, which
        /// the parent answers from its own base summary. Only that report's first item is kept, so
        /// it must hold at least one item.
        /// </summary>
        public override ConfigurationReport GetSummary(string summaryName)
        {
            // DisableAutoLogin is shown inverted: true reads Disabled and false reads Enabled.
            // SERVERGROUP shows only the second server's host.
            ConfigurationReport report = new ConfigurationReport
            {
                Items =
                {
                    base.GetSummary(string.Empty).Items[0],
                    new ConfigurationReportItem()
                    {
                        Name = CLUSTER_NAME,
                        Description = ClusterName
                    },
                    new ConfigurationReportItem()
                    {
                        Name = SERVERGROUP,
                        Description = Server2.Host
                    },
                    new ConfigurationReportItem()
                    {
                        Name = ISCSI_AUTO_LOGIN,
                        Description = DisableAutoLogin ? "Disabled" : "Enabled"
                    }
                }
            };
            return report;
        }
    }
}
