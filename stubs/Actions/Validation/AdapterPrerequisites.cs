// Stand-in: the actions library's check of a network adapter before it is configured, on the
// in-memory estate.
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.Validation
{
    /// <summary>
    /// Whether an adapter can be configured.
    /// </summary>
    public class NicResult : RemoteActionResult
    {
    }

    /// <summary>
    /// Whether the adapter of <see cref="HostPort"/> (by MAC address when
    /// <see cref="__IdentifyByMAC"/>, else by device id or name) is on ComputerName and no other
    /// machine has one of the port's static addresses.
    /// </summary>
    public class NicPrerequisite : RemoteAction<NicResult>
    {
        public iSCSIPort HostPort { get; set; }

        public bool __IdentifyByMAC { get; set; }

        public override NicResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                var passed = AdapterRules.Find(machine, HostPort, __IdentifyByMAC) != null && AdapterRules.AddressesFree(machine, HostPort);
                return new NicResult { State = StateOf(passed) };
            }
        }
    }
}
