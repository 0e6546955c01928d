// Stand-in: the actions library's changes to a Windows machine's disks (format, rescan, delete
// notifications), made on the in-memory estate.
using System;
using System.Linq;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.Installation
{
    /// <summary>
    /// What formatting a disk gave: the id the cluster knows the disk by (its SCSI id).
    /// </summary>
    public class DiskFormatInstallResult : RemoteActionResult
    {
        public string ClusterDiskId { get; set; }
    }

    /// <summary>
    /// Formats the disk of SCSI id <see cref="DriveId"/>: initializes it as GPT when raw, makes
    /// one partition of the whole disk with the first free drive letter from E, formats it NTFS
    /// and labels it <see cref="Label"/>. A disk already holding a volume of that label is left as
    /// it is; Failed when it cannot be formatted (see DiskFormatPrerequisite).
    /// </summary>
    public class DiskFormatInstallAction : RemoteAction<DiskFormatInstallResult>
    {
        public string DriveId { get; set; }

        public string Label { get; set; }

        public override DiskFormatInstallResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                var disk = machine.FindDisk(DriveId);
                if (disk == null || !disk.IsOnline || disk.IsReadOnly)
                    return new DiskFormatInstallResult { State = ResultState.Failed };
                if (disk.Partitions.Any(p => p.FileSystem != null && string.Equals(p.Label, Label, StringComparison.OrdinalIgnoreCase)))
                    return new DiskFormatInstallResult { State = ResultState.Success, ClusterDiskId = disk.UniqueId };
                if (disk.Partitions.Count > 0)
                    return new DiskFormatInstallResult { State = ResultState.Failed };
                var used = machine.Disks.SelectMany(d => d.Partitions).Select(p => char.ToUpperInvariant(p.DriveLetter)).ToList();
                var letter = Enumerable.Range('E', 'Z' - 'E' + 1).Select(c => (char)c).FirstOrDefault(c => !used.Contains(c));
                if (disk.PartitionStyle == EstatePartitionStyle.Raw)
                    disk.PartitionStyle = EstatePartitionStyle.Gpt;
                // GPT keeps 1 MiB for its tables and a 16 MiB reserved partition; NTFS uses a little of the rest.
                var size = disk.Size - (17L << 20);
                disk.Partitions.Add(new EstatePartition
                {
                    Number = 2,
                    DriveLetter = letter,
                    Size = size,
                    FreeSpace = size - Math.Min(size, 64L << 20),
                    FileSystem = "NTFS",
                    Label = Label
                });
                return new DiskFormatInstallResult { State = ResultState.Success, ClusterDiskId = disk.UniqueId };
            }
        }
    }

    /// <summary>
    /// Rescans the disks of ComputerName (the estate shows every disk at once, so the scan finds
    /// what the machine has).
    /// </summary>
    public class DiskReenumerateInstallAction : RemoteAction<RemoteActionResult>
    {
        public override RemoteActionResult Execute()
        {
            Connect();
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Turns delete notifications (trim/unmap) off (<see cref="Disable"/>) or on for the file
    /// systems of ComputerName.
    /// </summary>
    public class DisableDeleteNotifyInstallAction : RemoteAction<RemoteActionResult>
    {
        public bool Disable { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                machine.DeleteNotifyDisabled = Disable;
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }
}
