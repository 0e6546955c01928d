/*
 * Defines the HAPairAdd action template, which hands nearly all of its steps to a base OS node
 * fragment created with this template as parent. Meta applies fragments to the HAPairAdd resource.
 * SetMethods registers one template-owned step that resolves the working node. It then registers
 * the fragment's connectivity, validation, adapter, installation, reboot and server group steps in
 * a fixed order.
 */
namespace EvveVex.SmartDeployment.Templates.SSV.HAPairAdd
{
    using EvveVex.SmartDeployment.Engine.Model;

    using EvveVex.SmartDeployment.Templates.BaseOs;
    using EvveVex.SmartDeployment.Templates.SSV.HAPairAdd;
    using EvveVex.SmartDeployment.Actions.Installation;
    using EvveVex.SmartDeployment.Templates.Cluster.BaseOs;
    using EvveVex.SmartDeployment.Common.Entity;
    using EvveVex.SmartDeployment.Engine;


    /// <summary>
    /// HAPairAdd template.
    /// </summary>
    public class HAPairAddTemplate : ActionTemplate<HAPairAddConfiguration>
    {
        /// <summary>
        /// Reference to the base OS node template fragment.
        /// </summary>
        protected readonly BaseOsNodeTemplateFragment BaseOsNodeTemplateFragment;

        /// <summary>
        /// Initializes a new instance of the <see cref="HAPairAddTemplate"/> class.
        /// </summary>
        public HAPairAddTemplate() : base()
        {
            // Created in the constructor, so it exists before SetMethods registers steps through
            // it.
            BaseOsNodeTemplateFragment = new BaseOsNodeTemplateFragment(this);
        }

        /// <summary> The XML meta data. </summary>
        public override string[] Meta
        {
            get
            {
                return ApplyFragments
                (
                    ResourcesSSV.HAPairAdd
                );
            }
        }

        /// <inheritdoc />
        public override void SetMethods()
        {
            // ServerSteps is read before any step is registered and is passed to the software
            // validations; HAPairAddConfiguration sets it to the single-server step names.
            var steps = Configuration.ServerSteps;

            GetConfiguration();
            BaseOsNodeTemplateFragment.CheckConnectivity();
            BaseOsNodeTemplateFragment.Validation_Software_CleanInstallation(steps);
            BaseOsNodeTemplateFragment.Validation_Software_Powershell(steps);
            BaseOsNodeTemplateFragment.Validation_Software_NetFramework(steps);
            BaseOsNodeTemplateFragment.Validation_Software_Windows(steps);
            BaseOsNodeTemplateFragment.Validation_Hardware();
            BaseOsNodeTemplateFragment.AdapterConfiguration();
            BaseOsNodeTemplateFragment.ConfigureAdapters();
            BaseOsNodeTemplateFragment.Installation_SSV_InstallerCompatibility();
            BaseOsNodeTemplateFragment.Installation_SSV();
            BaseOsNodeTemplateFragment.Reboot_SSV();
            BaseOsNodeTemplateFragment.Validation_Service_Available();
            BaseOsNodeTemplateFragment.CheckServerGroupConnectivity();
            BaseOsNodeTemplateFragment.AppendToServerGroup();
            BaseOsNodeTemplateFragment.Installation_SSVConfig_Node();
        }

        /// <summary>
        /// Builds the configuration methods.
        /// </summary>
        protected void GetConfiguration()
        {
            SetMethod("ServerOne^Prerequisites^Config", parent =>
            {
                // Index 0 selects the first server's parameters, matching the ServerOne key.
                var parameter = BaseOsNodeTemplateFragment.GetConfigurationMethod(0);

                // The system info query passes only the host name, with no credential, and its
                // fully qualified name becomes Configuration.WorkingNode.
                var systemInfoResult = new GetSystemInfoInstallAction
                {
                    ComputerName = parameter.Host
                }.Execute();

                Configuration.WorkingNode = systemInfoResult.FullyQualifiedName;

                // The details text is the parameter object formatted into the resource string.
                parent.Details = string.Format(BaseOsResources.GetConfiguration, parameter);
                return OperationActionResult.Good;
            });
        }
    }
}
