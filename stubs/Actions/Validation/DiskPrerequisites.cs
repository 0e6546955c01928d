// Stand-in: the actions library's checks of a Windows machine's disks before they are formatted
// or rescanned, on the in-memory estate.
using System;
using System.Linq;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.Validation
{
    /// <summary>
    /// Whether the disk of SCSI id <see cref="DriveId"/> can be formatted as <see cref="Label"/>:
    /// it is seen, online and writable, and either not initialized or already holding one
    /// formatted volume of that label.
    /// </summary>
    public class DiskFormatPrerequisite : RemoteAction<RemoteActionResult>
    {
        public string DriveId { get; set; }

        public string Label { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                var disk = machine.FindDisk(DriveId);
                var passed = disk != null && disk.IsOnline && !disk.IsReadOnly
                    && (disk.Partitions.Count == 0 || disk.Partitions.Any(p => p.FileSystem != null && string.Equals(p.Label, Label, StringComparison.OrdinalIgnoreCase)));
                return new RemoteActionResult { State = StateOf(passed) };
            }
        }
    }

    /// <summary>
    /// Whether the disk of SCSI id <see cref="DriveId"/> is seen by ComputerName.
    /// </summary>
    public class DiskReenumeratePrerequisite : RemoteAction<RemoteActionResult>
    {
        public string DriveId { get; set; }

        public override RemoteActionResult Execute()
        {
            return new RemoteActionResult { State = StateOf(Connect().FindDisk(DriveId) != null) };
        }
    }
}
