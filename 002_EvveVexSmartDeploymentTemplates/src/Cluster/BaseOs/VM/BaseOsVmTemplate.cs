/*
 * Builds the base OS cluster template for Hyper-V virtual machines and the shared fragment that
 * sets the Hyper-V service dependency. SetMethods binds its steps in order: create the cluster,
 * install Hyper-V, add the VMMS-on-DCSX dependency for each server step, validate the VM disk
 * name, detect a scale-out file server, then create the VM. The detection and VM creation steps
 * share Configuration.VMConfiguration. The work inside each bound lambda runs later, when the step
 * executes, not during SetMethods.
 */
namespace EvveVex.SmartDeployment.Templates.Cluster.BaseOs.VM
{
    using EvveVex.SmartDeployment.Actions.Installation;
    using EvveVex.SmartDeployment.Common.Entity;
    using EvveVex.SmartDeployment.Engine.Model;
    using EvveVex.SmartDeployment.Templates.BaseOs;
    using EvveVex.SmartDeployment.Templates.Helpers;

    public class BaseOsVMTemplate : ActionTemplate<Configuration>
    {
        protected readonly BaseOsTemplateFragment BaseOsTemplateFragment;
        protected readonly BaseOsVmTemplateFragment BaseOsVmTemplateFragment;
        protected readonly Cluster.VM.TemplateFragment VmTemplateFragment;

        public BaseOsVMTemplate() : base()
        {
            BaseOsTemplateFragment = new BaseOsTemplateFragment(this);
            BaseOsVmTemplateFragment = new BaseOsVmTemplateFragment(this);
            VmTemplateFragment = new Cluster.VM.TemplateFragment(this);
        }

        public override string[] Meta => ApplyFragments(Resources.BaseOsCluster_partial, Resources.BaseOsVM_partial);

        public override void SetMethods()
        {
            BaseOsTemplateFragment.CreateCluster();
            BaseOsTemplateFragment.InstallHypervFeature();
            BaseOsVmTemplateFragment.ConfigureHypervDependencies(Configuration);
            VmTemplateFragment.ValidateDiskName("Cluster^Validate", Configuration.VMConfiguration);
            GetScaleoutFileServer();
            VmTemplateFragment.CreateVM("Cluster", Configuration.VMConfiguration);
        }

        protected void GetScaleoutFileServer()
        {
            // try to detect the scaleoutfileserver
            SetMethod("Cluster^GetScaleoutFileServer",
                (parent) =>
                {
                    // The fragment writes its findings into VMConfiguration, and the step reports
                    // success whatever it found.
                    VmTemplateFragment.GetScaleoutFileServerConfigMethod(Configuration.VMConfiguration);
                    return OperationActionResult.Success;
                });
        }
    }

    // common Hyper-V setup for the base OS templates
    public class BaseOsVmTemplateFragment : TemplateFragmentBase
    {
        public BaseOsVmTemplateFragment(MetaTemplate parent)
            : base(parent)
        {
        }

        /// <summary>
        /// Uses the configuration's own ServerSteps, while the other overload lets a caller pass a
        /// different step list.
        /// </summary>
        public void ConfigureHypervDependencies(Configuration config)
        {
            ConfigureHypervDependencies(config.ServerSteps, config);
        }

        public void ConfigureHypervDependencies(string[] serverSteps, Configuration config)
        {
            // the VMMS service on each server needs to depend on the executive service.
            foreach (var step in serverSteps)
            {
                // For serverSteps {"Server1", "Server2"} this binds
                // "Server1^Setup^HyperVDependency" and "Server2^Setup^HyperVDependency";
                // config.OperationalServer.Host is read when each step runs, not when it is bound.
                SetMethod(step + "^Setup^HyperVDependency",
                (parent) =>
                {
                    var action = new AddServiceDependencyInstallAction
                    {
                        ComputerName = config.OperationalServer.Host,
                        ServiceName = "VMMS",
                        Dependency = "DCSX"
                    };
                    // The action's return value is discarded, so the step reports success once
                    // Execute returns.
                    action.Execute();
                    return OperationActionResult.Success;
                });
            }
        }

    }
}
