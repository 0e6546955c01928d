/*
 * Extends the Hyper-V guest OS settings with a virtual disk: whether to create and format it, its
 * name, its size held as a string, and string ids for the disk, its SCSI device and its task.
 */
namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    /// <summary>
    /// Represents HyperV specific Guest OS deployment configuration.
    /// </summary>
    public interface IHypervGuestOsDeploymentConfiguration : IHypervGuestOsConfiguration
    {
        bool CreateVirtualDisk { get; set; }

        bool FormatVirtualDisk { get; set; }

        string VirtualDiskName { get; set; }

        string VirtualDiskSize { get; set; }

        string VirtualDiskId { get; set; }

        string VirtualDiskScsiDeviceIdString { get; set; }

        string VirtualDiskTaskId { get; set; }
    }
}
