// Stand-in: the actions library's name lookup, ping and multipath I/O install, on the in-memory
// estate (no packet leaves this machine).
using System;
using System.Linq;
using System.Net;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.Installation
{
    /// <summary>
    /// Looks up <see cref="HostName"/> in DNS: Success when a machine of the estate is known by
    /// that name (host name, or host name with its domain).
    /// </summary>
    public class DnsInstallAction : RemoteAction<RemoteActionResult>
    {
        public string HostName { get; set; }

        public override RemoteActionResult Execute()
        {
            var known = !string.IsNullOrWhiteSpace(HostName) && Estate.Current.Machines.Any(m => m.Name.Equals(HostName, StringComparison.OrdinalIgnoreCase)
                || m.HostName.Equals(HostName, StringComparison.OrdinalIgnoreCase)
                || m.FullyQualifiedName.Equals(HostName, StringComparison.OrdinalIgnoreCase));
            return new RemoteActionResult { State = StateOf(known) };
        }
    }

    /// <summary>
    /// Pings <see cref="HostNameOrAddress"/>: Success when a reachable machine of the estate has
    /// that name or one of its adapters that address. <see cref="PingTimeout"/> (milliseconds)
    /// bounds the wait of a real ping; the estate answers at once.
    /// </summary>
    public class PingInstallAction : RemoteAction<RemoteActionResult>
    {
        public string HostNameOrAddress { get; set; }

        public int PingTimeout { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Estate.Current.Find(HostNameOrAddress);
            if (machine == null && IPAddress.TryParse(HostNameOrAddress ?? string.Empty, out var address))
                machine = Estate.Current.Machines.FirstOrDefault(m => m.NetworkAdapters.Any(a => a.IsUp && a.Addresses.Contains(address)));
            return new RemoteActionResult { State = StateOf(machine != null && machine.IsReachable) };
        }
    }

    /// <summary>
    /// What installing multipath I/O did.
    /// </summary>
    public class MpioInstallResult : RemoteActionResult
    {
    }

    /// <summary>
    /// Installs the Multipath I/O feature on ComputerName; the first install leaves a reboot pending.
    /// </summary>
    public class MpioInstallAction : RemoteAction<MpioInstallResult>
    {
        public override MpioInstallResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                if (machine.Features.Add(MpioPrerequisite.Feature))
                    machine.RebootPending = true;
            }
            return new MpioInstallResult { State = ResultState.Success };
        }
    }
}
