// Stand-in: the actions library's checks of a Windows machine (connection, Windows version, CPU,
// memory, disk space, .NET Framework, domain, running processes), on the in-memory estate.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.Validation
{
    /// <summary>
    /// Whether the machine could be reached, why not, and what it is.
    /// </summary>
    public class ConnectionResult : RemoteActionResult
    {
        /// <summary>Why the connection failed; null when it did not.</summary>
        public string FailReason { get; set; }

        /// <summary>The machine's system information; null when the connection failed.</summary>
        public SystemInfoInstallResult SystemInfo { get; set; }
    }

    /// <summary>
    /// Connects to ComputerName: Success with its system information, or Failed with the reason
    /// (the machine cannot be reached, or the credential is refused).
    /// </summary>
    public class ConnectionPrerequisite : RemoteAction<ConnectionResult>
    {
        public override ConnectionResult Execute()
        {
            try
            {
                var info = new GetSystemInfoInstallAction { ComputerName = ComputerName, Credential = Credential }.Execute();
                return new ConnectionResult { State = ResultState.Success, SystemInfo = info };
            }
            catch (Exception ex) when (ex is COMException || ex is UnauthorizedAccessException)
            {
                return new ConnectionResult { State = ResultState.Failed, FailReason = ex.Message };
            }
        }
    }

    /// <summary>
    /// The Windows version found.
    /// </summary>
    public class SystemVersionResult : RemoteActionResult
    {
        public FullVersion ActualVersion { get; set; }
    }

    /// <summary>
    /// Whether the Windows version of ComputerName is one of <see cref="Versions"/>: a required
    /// version without a number matches any; otherwise major, minor and build must be equal and
    /// the service pack at least the required one.
    /// </summary>
    public class SystemVersionPrerequisite : RemoteAction<SystemVersionResult>
    {
        public List<FullVersion> Versions { get; set; }

        public override SystemVersionResult Execute()
        {
            var machine = Connect();
            FullVersion actual;
            lock (machine.Sync)
            {
                actual = new FullVersion
                {
                    Version = machine.OsVersion,
                    Edition = (Edition)machine.OperatingSystemSku,
                    IsServer = machine.ProductType != Stubs.Estate.ProductType.Workstation,
                    SP = machine.ServicePack.Major
                };
            }
            var passed = (Versions ?? new List<FullVersion>()).Any(v => v.Version == null
                || (v.Version.Major == actual.Version.Major && v.Version.Minor == actual.Version.Minor
                    && Math.Max(v.Version.Build, 0) == Math.Max(actual.Version.Build, 0) && actual.SP >= v.SP));
            return new SystemVersionResult { State = StateOf(passed), ActualVersion = actual };
        }
    }

    /// <summary>
    /// The number of logical processors found.
    /// </summary>
    public class CpuResult : RemoteActionResult
    {
        public int ActualCpuCount { get; set; }
    }

    /// <summary>
    /// Whether ComputerName has at least <see cref="CpuCount"/> logical processors.
    /// </summary>
    public class CpuPrerequisite : RemoteAction<CpuResult>
    {
        public int CpuCount { get; set; }

        public override CpuResult Execute()
        {
            var machine = Connect();
            var actual = machine.CpuCount;
            return new CpuResult { State = StateOf(actual >= CpuCount), ActualCpuCount = actual };
        }
    }

    /// <summary>
    /// The physical memory found, in bytes.
    /// </summary>
    public class RamResult : RemoteActionResult
    {
        public decimal ActualRamSize { get; set; }
    }

    /// <summary>
    /// Whether ComputerName has at least <see cref="RamSize"/> bytes of physical memory.
    /// </summary>
    public class RamPrerequisite : RemoteAction<RamResult>
    {
        public decimal RamSize { get; set; }

        public override RamResult Execute()
        {
            var machine = Connect();
            decimal actual = machine.MemoryBytes;
            return new RamResult { State = StateOf(actual >= RamSize), ActualRamSize = actual };
        }
    }

    /// <summary>
    /// The free space found on the volume, in bytes.
    /// </summary>
    public class DiskFreeSpaceResult : RemoteActionResult
    {
        public decimal ActualFreeSpace { get; set; }
    }

    /// <summary>
    /// Whether the volume of <see cref="Disk"/> (a drive letter or a path on it; the system
    /// drive when empty) has at least <see cref="FreeSpace"/> bytes free. A drive that is not
    /// there has no free space.
    /// </summary>
    public class DiskFreeSpacePrerequisite : RemoteAction<DiskFreeSpaceResult>
    {
        public string Disk { get; set; }

        public decimal FreeSpace { get; set; }

        public override DiskFreeSpaceResult Execute()
        {
            var machine = Connect();
            decimal actual;
            lock (machine.Sync)
            {
                var drive = string.IsNullOrEmpty(Disk) ? machine.SystemDrive : Disk;
                var letter = char.ToUpperInvariant(drive[0]);
                actual = machine.Disks.SelectMany(d => d.Partitions).Where(p => char.ToUpperInvariant(p.DriveLetter) == letter).Sum(p => p.FreeSpace);
            }
            return new DiskFreeSpaceResult { State = StateOf(actual >= FreeSpace), ActualFreeSpace = actual };
        }
    }

    /// <summary>
    /// The .NET Framework 4.x release found (0 for none).
    /// </summary>
    public class NetFxResult : RemoteActionResult
    {
        public int Release { get; set; }
    }

    /// <summary>
    /// Whether ComputerName has .NET Framework 4.5 or later (release 378389 or more).
    /// </summary>
    public class NetFxPrerequisite : RemoteAction<NetFxResult>
    {
        internal const int NetFx45Release = 378389;

        public override NetFxResult Execute()
        {
            var release = Connect().NetFrameworkRelease;
            return new NetFxResult { State = StateOf(release >= NetFx45Release), Release = release };
        }
    }

    /// <summary>
    /// The processes found running.
    /// </summary>
    public class RunningProcessResult : RemoteActionResult
    {
        public string[] ActualProcess { get; set; }
    }

    /// <summary>
    /// Finds the processes of ComputerName whose name contains one of <see cref="Process"/> (an
    /// empty name matches every process); Success when none runs.
    /// </summary>
    public class RunningProcessPrerequisite : RemoteAction<RunningProcessResult>
    {
        public string[] Process { get; set; }

        public override RunningProcessResult Execute()
        {
            var machine = Connect();
            string[] running;
            lock (machine.Sync)
            {
                running = machine.Processes.Where(p => (Process ?? new string[0]).Any(n => p.IndexOf(n ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            }
            return new RunningProcessResult { State = StateOf(running.Length == 0), ActualProcess = running };
        }
    }

    /// <summary>
    /// The domain the machine belongs to.
    /// </summary>
    public class DomainResult : RemoteActionResult
    {
        public bool IsDomainMember { get; set; }

        /// <summary>The DNS domain, or empty in a workgroup.</summary>
        public string ActualDomainName { get; set; }
    }

    /// <summary>
    /// Whether ComputerName is a member of the domain <see cref="DomainName"/> (any domain when empty).
    /// </summary>
    public class DomainPrerequisite : RemoteAction<DomainResult>
    {
        public string DomainName { get; set; }

        public override DomainResult Execute()
        {
            var machine = Connect();
            var domain = machine.Domain ?? string.Empty;
            var member = domain.Length > 0;
            var passed = member && (string.IsNullOrEmpty(DomainName) || domain.Equals(DomainName, StringComparison.OrdinalIgnoreCase)
                || domain.Split('.')[0].Equals(DomainName, StringComparison.OrdinalIgnoreCase));
            return new DomainResult { State = StateOf(passed), IsDomainMember = member, ActualDomainName = domain };
        }
    }
}
