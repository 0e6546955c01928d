// Stand-in: the actions library's system information and reboot of a Windows machine, on the
// in-memory estate.
using System;
using EvveVex.SmartDeployment.Common.Entity;

namespace EvveVex.SmartDeployment.Actions.Installation
{
    /// <summary>
    /// What Windows tells of itself (Win32_ComputerSystem and Win32_OperatingSystem).
    /// </summary>
    public class SystemInfoInstallResult : RemoteActionResult
    {
        /// <summary>The host name with its domain.</summary>
        public string FullyQualifiedName { get; set; }

        public Version Version { get; set; }

        /// <summary>The service pack as major.minor.</summary>
        public Version ServicePackVersion { get; set; }

        public bool IsServer { get; set; }

        public bool Is64Bit { get; set; }

        /// <summary>The system drive, as "C:".</summary>
        public string SystemDrive { get; set; }

        /// <summary>The iSCSI initiator node name.</summary>
        public string IscsiNodeName { get; set; }

        /// <summary>The machine's local time in the CIM (DMTF) form yyyyMMddHHmmss.ffffff+UUU.</summary>
        public string LocalDateTime { get; set; }
    }

    /// <summary>
    /// Reads the system information of ComputerName.
    /// </summary>
    public class GetSystemInfoInstallAction : RemoteAction<SystemInfoInstallResult>
    {
        public override SystemInfoInstallResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                return new SystemInfoInstallResult
                {
                    State = ResultState.Success,
                    FullyQualifiedName = machine.FullyQualifiedName,
                    Version = machine.OsVersion,
                    ServicePackVersion = machine.ServicePack,
                    IsServer = machine.ProductType != Stubs.Estate.ProductType.Workstation,
                    Is64Bit = machine.Is64Bit,
                    SystemDrive = machine.SystemDrive,
                    IscsiNodeName = machine.GetIscsiInitiatorName(),
                    LocalDateTime = ToDmtf(machine.LocalTime, machine.UtcOffset)
                };
            }
        }

        private static string ToDmtf(DateTime time, TimeSpan utcOffset)
        {
            var minutes = (int)utcOffset.TotalMinutes;
            return time.ToString("yyyyMMddHHmmss.ffffff") + (minutes < 0 ? "-" : "+") + Math.Abs(minutes).ToString("000");
        }
    }

    /// <summary>
    /// Whether a reboot was skipped because the machine had started after the given time.
    /// </summary>
    public class RebootInstallResult : RemoteActionResult
    {
        public bool Skipped { get; set; }
    }

    /// <summary>
    /// Reboots ComputerName, unless it started after <see cref="SkipIfBootUpAfter"/> (then
    /// Skipped). The estate machine comes back at once; <see cref="NotWaitUntilBoot"/> only says
    /// whether the caller would wait for it.
    /// </summary>
    public class RebootInstallAction : RemoteAction<RebootInstallResult>
    {
        public DateTime SkipIfBootUpAfter { get; set; }

        public bool NotWaitUntilBoot { get; set; }

        public override RebootInstallResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                if (machine.LastBootTime > SkipIfBootUpAfter)
                    return new RebootInstallResult { State = ResultState.Success, Skipped = true };
                machine.Reboot();
            }
            return new RebootInstallResult { State = ResultState.Success };
        }
    }
}
