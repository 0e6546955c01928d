/*
 * Cluster storage configuration with volume-named aliases. VolumeName and VolumeSize read and
 * write the inherited disk name and disk size, so setting either one changes the same stored
 * value.
 */
namespace EvveVex.SmartDeployment.Templates.Cluster.BaseOs.VDI
{
    public class VdiVolumeConfiguration : Templates.ClusterStorage.Configuration
    {
        public string VolumeName
        {
            get => StorageDiskName;
            set => StorageDiskName = value;
        }

        public string VolumeSize
        {
            get => StorageDiskSize;
            set => StorageDiskSize = value;
        }
    }
}
