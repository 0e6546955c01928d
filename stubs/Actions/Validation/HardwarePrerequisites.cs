// Stand-in: the actions library's checks of a Windows machine's ports, disks, multipath I/O and
// PowerShell, on the in-memory estate.
using System;
using System.Collections.Generic;
using System.Linq;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.Validation
{
    /// <summary>
    /// The storage ports found.
    /// </summary>
    public class HbaResult : RemoteActionResult
    {
        public int ActualNICPortCount { get; set; }

        public int ActualFCPortCount { get; set; }
    }

    /// <summary>
    /// Whether ComputerName has at least <see cref="NICPortCount"/> Ethernet ports and at least
    /// <see cref="TotalPortCount"/> Ethernet and Fibre Channel ports together.
    /// </summary>
    public class HbaPrerequisite : RemoteAction<HbaResult>
    {
        public int NICPortCount { get; set; }

        public int TotalPortCount { get; set; }

        public override HbaResult Execute()
        {
            var machine = Connect();
            int nics, fc;
            lock (machine.Sync)
            {
                nics = machine.NetworkAdapters.Count(a => !a.IsFibreChannel);
                fc = machine.NetworkAdapters.Count(a => a.IsFibreChannel);
            }
            return new HbaResult { State = StateOf(nics >= NICPortCount && nics + fc >= TotalPortCount), ActualNICPortCount = nics, ActualFCPortCount = fc };
        }
    }

    /// <summary>
    /// The disks found that are neither initialized nor the boot disk.
    /// </summary>
    public class UnformattedPhysicalDiskResult : RemoteActionResult
    {
        public int ActualPhysicalDiskCount { get; set; }
    }

    /// <summary>
    /// Whether ComputerName has at least <see cref="PhysicalDiskCount"/> raw disks (not
    /// initialized, no partition, not the boot disk) for the EvveVex server to pool.
    /// </summary>
    public class UnformattedPhysicalDiskPrerequisite : RemoteAction<UnformattedPhysicalDiskResult>
    {
        public int PhysicalDiskCount { get; set; }

        public override UnformattedPhysicalDiskResult Execute()
        {
            var machine = Connect();
            int count;
            lock (machine.Sync)
            {
                count = machine.Disks.Count(d => !d.IsBoot && d.PartitionStyle == EstatePartitionStyle.Raw && d.Partitions.Count == 0);
            }
            return new UnformattedPhysicalDiskResult { State = StateOf(count >= PhysicalDiskCount), ActualPhysicalDiskCount = count };
        }
    }

    /// <summary>
    /// Whether multipath I/O is on ComputerName.
    /// </summary>
    public class MpioResult : RemoteActionResult
    {
    }

    /// <summary>
    /// Whether the Multipath I/O feature is installed on ComputerName.
    /// </summary>
    public class MpioPrerequisite : RemoteAction<MpioResult>
    {
        internal const string Feature = "Multipath-IO";

        public override MpioResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                return new MpioResult { State = StateOf(machine.Features.Contains(Feature)) };
            }
        }
    }

    /// <summary>
    /// The PowerShell versions found.
    /// </summary>
    public class ShellResult : RemoteActionResult
    {
        public List<Version> Versions { get; set; }
    }

    /// <summary>
    /// Whether ComputerName has Windows PowerShell (any version).
    /// </summary>
    public class ShellPrerequisite : RemoteAction<ShellResult>
    {
        public override ShellResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                var versions = machine.PowerShellVersions.ToList();
                return new ShellResult { State = StateOf(versions.Count > 0), Versions = versions };
            }
        }
    }
}
