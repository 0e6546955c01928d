/*
 * Cluster shared volume fragment that adds VDI volume creation. It registers name validation, the
 * inherited CSV creation and two rename steps, all under one step prefix.
 */
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Engine.Model;

namespace EvveVex.SmartDeployment.Templates.Cluster.BaseOs.VDI
{
    public class VdiVolumeFragment : CSV.TemplateFragment
    {
        public VdiVolumeFragment(MetaTemplate parent) : base(parent)
        {
        }

        public void CreateVdiVolume(string step, VdiVolumeConfiguration configuration)
        {
            // Validation is registered under step^ValidateName. For example,
            // Cluster^VdiConfigVolume gives Cluster^VdiConfigVolume^ValidateName.
            ValidateDiskName(step + "^ValidateName", configuration);

            CreateCSV(step, configuration);

            RenameResources(step, configuration);
        }

        public void RenameResources(string step, VdiVolumeConfiguration configuration)
        {
            // The action is built inside the lambda, so the disk name and cluster id are read when
            // the step runs, not when it is registered.
            SetMethod(step + "^Rename^RenameResource", p =>
            {
                var action = new ClusterDiskRenameInstallAction
                {
                    Name = configuration.StorageDiskName,
                    ClusterDiskId = configuration.storageDiskClusterId
                };

                // The action's result state is converted into the step's result.
                return FromResultState(action.Execute().State);
            });

            // Renames the mount point using the same name and cluster id as the resource rename
            // above.
            SetMethod(step + "^Rename^RenameMountPoint", p =>
            {
                var action = new ClusterSharedVolumeRenameInstallAction
                {
                    Name = configuration.StorageDiskName,
                    ClusterDiskId = configuration.storageDiskClusterId
                };

                return FromResultState(action.Execute().State);
            });
        }
    }
}
