// Stand-in: the actions library's per-host queries (pending reboot, ports, disk letters), read from
// the in-memory estate.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions
{
    /// <summary>
    /// Queries on one host. The static queries connect with the given credential (the caller's
    /// own account when null); an unknown machine or a wrong credential throws as WMI does.
    /// </summary>
    public class HostContext
    {
        private readonly EstateMachine _machine;

        private HostContext(EstateMachine machine)
        {
            _machine = machine;
        }

        /// <summary>
        /// Whether a reboot is pending and what shows it (the names of the marks Windows leaves).
        /// </summary>
        public enum PendingRebootResponse
        {
            NoRebootIsPending = 0,
            False = NoRebootIsPending,
            FALSE = NoRebootIsPending,
            ComponentBasedServicingRebootPending,
            ComponentBasedServicingRebootInProgress,
            AutoUpdateRebootRequired,
            AutoUpdatePostRebootReporting,
            PendingFileRenameOperations,
            PendingFileRenameOperations2,
            RunOnceDvdRebootSignal,
            ServerManagerCurrentRebootAttemps
        }

        /// <summary>
        /// The context of a host reached with the caller's account.
        /// </summary>
        public static HostContext Get(string host)
        {
            return new HostContext(Estate.Current.Connect(host, null));
        }

        /// <summary>
        /// Whether the host has a reboot pending: NoRebootIsPending, or the mark that shows it
        /// (the machine's RebootPendingReason when it names one, else ComponentBasedServicingRebootPending).
        /// </summary>
        public static PendingRebootResponse GetHostPendingReboot(string host, NetworkCredential credential = null)
        {
            var machine = Estate.Current.Connect(host, credential);
            lock (machine.Sync)
            {
                if (!machine.RebootPending)
                    return PendingRebootResponse.NoRebootIsPending;
                return Enum.TryParse(machine.RebootPendingReason, out PendingRebootResponse reason) && reason != PendingRebootResponse.NoRebootIsPending
                    ? reason
                    : PendingRebootResponse.ComponentBasedServicingRebootPending;
            }
        }

        /// <summary>
        /// The host's storage ports: an iSCSIPort for each Ethernet adapter, an FCPort for each
        /// Fibre Channel port.
        /// </summary>
        public static IEnumerable<IHostPort> GetHostPort(string host, NetworkCredential credential)
        {
            var machine = Estate.Current.Connect(host, credential);
            lock (machine.Sync)
            {
                return machine.NetworkAdapters.Select(a => a.IsFibreChannel
                    ? (IHostPort)new FCPort(a.Name, a.DeviceId)
                    : ToPort(a)).ToList();
            }
        }

        /// <summary>
        /// The drive letter of the first lettered partition of the disk with that number, serial
        /// number or unique id; '\0' when the disk has none or is not there.
        /// </summary>
        public char __DiskLetter(string diskId)
        {
            lock (_machine.Sync)
            {
                var disk = _machine.FindDisk(diskId);
                return disk?.Partitions.Select(p => p.DriveLetter).FirstOrDefault(l => l != default(char)) ?? default(char);
            }
        }

        private static iSCSIPort ToPort(EstateNetworkAdapter adapter)
        {
            var config = new iSCSIPortConfig(0, false, adapter.DhcpEnabled ? new IPAddress[0] : adapter.Addresses.ToArray(),
                adapter.SubnetMasks.ToArray(), adapter.Gateways.ToArray(), adapter.DnsServers.ToArray());
            return new iSCSIPort(adapter.Name, adapter.Description, adapter.DeviceId, 0, adapter.MacAddress, config, config);
        }
    }
}
