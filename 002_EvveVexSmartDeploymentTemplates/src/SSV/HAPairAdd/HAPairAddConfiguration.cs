/*
 * Configures the HAPairAdd template on top of the HAPair configuration, with a single-server step
 * list and MirrorRoleNotRequired set to false. Its summary keeps only the first base item and adds
 * Server2's host and the iSCSI auto-login setting.
 */
namespace EvveVex.SmartDeployment.Templates.SSV.HAPairAdd
{
    using EvveVex.SmartDeployment.Engine.Model;
    using EvveVex.SmartDeployment.Engine;
    using EvveVex.SmartDeployment.Engine.Model.Config;
    using EvveVex.SmartDeployment.Templates.Helpers;

    /// <summary>
    /// HAPairAdd template.
    /// </summary>
    public class HAPairAddConfiguration : HAPair.Configuration
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HAPairAddConfiguration"/> class.
        /// </summary>
        public HAPairAddConfiguration()
        {
            ServerSteps = StepProperties.SingleServerStepNames;
            MirrorRoleNotRequired = false;
        }

        /// <inheritdoc />
        public override ConfigurationReport GetSummary(string summaryName)
        {
            // summaryName is ignored, and the base summary must produce at least one item for
            // Items[0].
            return new ConfigurationReport
            {
                Items =
                {
                    base.GetSummary("").Items[0],
                    new ConfigurationReportItem { Name = ConfigurationBase.SERVERGROUP, Description = Server2.Host },
                    new ConfigurationReportItem { Name = ConfigurationBase.ISCSI_AUTO_LOGIN, Description = DisableAutoLogin ? "Disabled" : "Enabled" },
                }
            };
        }
    }
}
