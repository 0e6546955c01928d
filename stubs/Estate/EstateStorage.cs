// Stand-in: the disks and partitions of an estate machine.
using System.Collections.Generic;
using System.Linq;

namespace EvveVex.SmartDeployment.Stubs.Estate
{
    /// <summary>
    /// How a disk is partitioned; Raw for a disk never initialized.
    /// </summary>
    public enum EstatePartitionStyle
    {
        Raw,
        Mbr,
        Gpt
    }

    /// <summary>
    /// A disk seen by Windows: a local disk or a virtual disk of an EvveVex server served over
    /// iSCSI or Fibre Channel.
    /// </summary>
    public class EstateDisk
    {
        public int Number { get; set; }

        /// <summary>Size in bytes.</summary>
        public long Size { get; set; }

        public EstatePartitionStyle PartitionStyle { get; set; }

        public bool IsOnline { get; set; } = true;

        public bool IsReadOnly { get; set; }

        public bool IsBoot { get; set; }

        public string FriendlyName { get; set; }

        public string SerialNumber { get; set; }

        /// <summary>The SCSI device identifier (page 83) the disk is known by.</summary>
        public string UniqueId { get; set; }

        /// <summary>iSCSI, SAS, Fibre Channel, NVMe...</summary>
        public string BusType { get; set; }

        public List<EstatePartition> Partitions { get; } = new List<EstatePartition>();

        /// <summary>Bytes not yet given to a partition.</summary>
        public long UnallocatedSize => Size - Partitions.Sum(p => p.Size);
    }

    /// <summary>
    /// A partition and the volume on it.
    /// </summary>
    public class EstatePartition
    {
        public int Number { get; set; }

        /// <summary>The drive letter, or '\0' for none.</summary>
        public char DriveLetter { get; set; }

        public long Size { get; set; }

        /// <summary>Free bytes of the volume; meaningful once formatted.</summary>
        public long FreeSpace { get; set; }

        /// <summary>NTFS, ReFS...; null for a partition not formatted.</summary>
        public string FileSystem { get; set; }

        public string Label { get; set; }

        /// <summary>Whether data deduplication is enabled on the volume.</summary>
        public bool DeduplicationEnabled { get; set; }

        /// <summary>The dedup usage type (Default, HyperV, Backup).</summary>
        public string DeduplicationUsageType { get; set; }

        /// <summary>Whether the dedup filter lets data be read while optimization runs.</summary>
        public bool DeduplicationDataAccess { get; set; }
    }
}
