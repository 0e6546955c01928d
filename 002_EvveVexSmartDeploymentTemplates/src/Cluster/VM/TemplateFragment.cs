/*
 * Adds virtual machine creation to the scale-out share fragment. CreateVM first sets up a
 * scale-out share, then registers two checked steps: one creates the machine on the share path,
 * and the other makes it highly available in the cluster. The two steps share state through the
 * Configuration object, because the create step writes VMId and the HA step reads it.
 */
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs;
using EvveVex.SmartDeployment.Templates.Cluster.ScaleoutShare;

namespace EvveVex.SmartDeployment.Templates.Cluster.VM
{
    /// <summary>
    /// Represents template fragment to configure Cluster VM.
    /// </summary>
    public class TemplateFragment : ScaleoutShare.TemplateFragment
    {
        /// <summary>
        /// The placeholder receives the integer value of the SubType enum. For example, an enum
        /// value of 2 yields "Microsoft:Hyper-V:SubType:2".
        /// </summary>
        private const string VmSubTypeFormat = "Microsoft:Hyper-V:SubType:{0}";

        public TemplateFragment(MetaTemplate parent)
            : base(parent)
        { }

        public void CreateVM(string vmStep, Configuration config)
        {
            // The share steps are registered before the VM steps, because the machine's DataRoot
            // is config.sharePath.
            CreateScaleoutShare(vmStep, config, true);

            // Step names are vmStep followed by "^VM^Create" or "^VM^HA". The second lambda runs a
            // prerequisite with the same name and data root as the install.
            SetMethodWithCheck(vmStep + "^VM^Create",
                                parent =>
                                {
                                    var result = new VirtualMachineInstallAction
                                    {
                                        Name = config.StorageDiskName,
                                        DataRoot = config.sharePath,
                                        SubType = string.Format(VmSubTypeFormat, (int)config.SubType)
                                    }.Execute();
                                    // VMId is stored on the shared config so the HA step can
                                    // address the machine. Without this step, the HA step would
                                    // see only a restored value or null.
                                    config.VMId = result.VirtualMachineId;
                                    return FromResultState(result.State);
                                },
                                parent =>
                                {
                                    var result = new VirtualMachinePrerequisite()
                                    {
                                        Name = config.StorageDiskName,
                                        DataRoot = config.sharePath
                                    }.Execute();
                                    return FromResultState(result.State);
                                }
                               );

            SetMethodWithCheck(vmStep + "^VM^HA",
                                parent =>
                                {
                                    var result = new ClusterVirtualMachineInstallAction
                                    {
                                        VirtualMachineId = config.VMId,
                                        VirtualMachineName = config.StorageDiskName
                                    }.Execute();
                                    return FromResultState(result.State);
                                },
                                parent =>
                                {
                                    // The HA prerequisite receives only the machine id, not its
                                    // name.
                                    var result = new ClusterVirtualMachinePrerequisite()
                                    {
                                        VirtualMachineId = config.VMId
                                    }.Execute();
                                    return FromResultState(result.State);
                                }
                               );
        }

    }
}
