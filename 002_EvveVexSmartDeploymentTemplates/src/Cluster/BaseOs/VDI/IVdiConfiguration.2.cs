/*
 * Exposes a read-only volume configuration for the VDI config volume.
 */
namespace EvveVex.SmartDeployment.Templates.Cluster.BaseOs.VDI
{
    public interface IVdiConfiguration
    {
        VdiVolumeConfiguration ConfigVolumeConfiguration { get;  }
    }
}
