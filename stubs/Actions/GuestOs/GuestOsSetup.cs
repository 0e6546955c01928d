// Stand-in: the guest OS deployment's settings inside a new virtual machine (its time zone, its
// data disks made ready as GPT), made on the machine of the in-memory estate.
using System;
using System.Linq;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.GuestOs
{
    /// <summary>
    /// Sets the time zone of ComputerName to the Windows time zone <see cref="TimeZoneId"/>
    /// ("W. Europe Standard Time"; an IANA id is taken too): the machine's offset from UTC becomes
    /// the zone's offset now. An unknown id throws TimeZoneNotFoundException.
    /// </summary>
    public class SetCurrentTimeZone : RemoteAction<RemoteActionResult>
    {
        public string TimeZoneId { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            var zone = FindZone(TimeZoneId);
            lock (machine.Sync)
            {
                machine.UtcOffset = zone.GetUtcOffset(DateTime.UtcNow);
            }
            return new RemoteActionResult { State = ResultState.Success };
        }

        private static TimeZoneInfo FindZone(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new TimeZoneNotFoundException("No time zone was given.");
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (TimeZoneNotFoundException) when (TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out var ianaId))
            {
                return TimeZoneInfo.FindSystemTimeZoneById(ianaId);
            }
        }
    }

    /// <summary>
    /// Makes the data disks of ComputerName ready for a pool: every disk that is not the boot disk
    /// and holds no partition is brought online and initialized as GPT. A read-only disk cannot
    /// be initialized: it throws InvalidOperationException, or is left as it is when
    /// <see cref="SkipDiskOnError"/>.
    /// </summary>
    public class PrepareGptDisks : RemoteAction<RemoteActionResult>
    {
        public bool SkipDiskOnError { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                foreach (var disk in machine.Disks.Where(d => !d.IsBoot && d.Partitions.Count == 0).OrderBy(d => d.Number))
                {
                    if (disk.IsReadOnly)
                    {
                        if (SkipDiskOnError)
                            continue;
                        throw new InvalidOperationException($"Disk {disk.Number} of {machine.Name} is read-only and cannot be initialized.");
                    }
                    disk.IsOnline = true;
                    disk.PartitionStyle = EstatePartitionStyle.Gpt;
                }
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }
}
