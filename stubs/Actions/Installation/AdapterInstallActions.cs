// Stand-in: the actions library's changes to a Windows machine's network adapters and iSCSI
// initiator, made on the in-memory estate.
using System;
using System.IO;
using System.Linq;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.Installation
{
    /// <summary>
    /// What configuring an adapter did.
    /// </summary>
    public class NicInstallResult : RemoteActionResult
    {
    }

    /// <summary>
    /// Gives the adapter of <see cref="HostPort"/> (found by its MAC address when
    /// <see cref="__IdentifyByMAC"/>, else by device id or name) the IP settings of the port's
    /// Config: DHCP when it has no address, else its addresses, masks, gateways and DNS servers.
    /// Failed when the adapter is not there or an address is taken by another machine.
    /// </summary>
    public class NicInstallAction : RemoteAction<NicInstallResult>
    {
        public iSCSIPort HostPort { get; set; }

        public bool __IdentifyByMAC { get; set; }

        public override NicInstallResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                var adapter = AdapterRules.Find(machine, HostPort, __IdentifyByMAC);
                if (adapter == null || !AdapterRules.AddressesFree(machine, HostPort))
                    return new NicInstallResult { State = ResultState.Failed };
                var config = HostPort.Config;
                adapter.DhcpEnabled = config.DhcpEnabled;
                adapter.Addresses.Clear();
                adapter.Addresses.AddRange(config.IpAddress);
                adapter.SubnetMasks.Clear();
                adapter.SubnetMasks.AddRange(config.IpSubnet);
                adapter.Gateways.Clear();
                adapter.Gateways.AddRange(config.DefaultGateway);
                adapter.DnsServers.Clear();
                adapter.DnsServers.AddRange(config.DnsServer);
            }
            return new NicInstallResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Renames the adapter of device id <see cref="DeviceId"/> to <see cref="AdapterName"/>;
    /// Failed when there is no such adapter or another adapter has the name.
    /// </summary>
    public class RenameNetworkAdapter : RemoteAction<RemoteActionResult>
    {
        public string DeviceId { get; set; }

        public string AdapterName { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                var adapter = machine.NetworkAdapters.FirstOrDefault(a => string.Equals(a.DeviceId, DeviceId, StringComparison.OrdinalIgnoreCase));
                if (adapter == null || string.IsNullOrWhiteSpace(AdapterName)
                    || machine.NetworkAdapters.Any(a => a != adapter && string.Equals(a.Name, AdapterName, StringComparison.OrdinalIgnoreCase)))
                    return new RemoteActionResult { State = ResultState.Failed };
                adapter.Name = AdapterName;
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Runs the port configuration script (Set-iSCSIPortSettings: the script the library embeds
    /// when <see cref="Embedded"/>) for the adapter named <see cref="AdapterName"/> (when
    /// <see cref="__IdentifyByName"/>) or of device id <see cref="DeviceId"/> on ComputerName.
    /// The estate records the run; its log goes to the local file <see cref="OutputFile"/>.
    /// Failed when the adapter is not there.
    /// </summary>
    public class RunPortConfigurationScriptInstallAction : RemoteAction<RemoteActionResult>
    {
        public string AdapterName { get; set; }

        public string DeviceId { get; set; }

        public bool __IdentifyByName { get; set; }

        public bool Embedded { get; set; }

        public string OutputFile { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            string log;
            lock (machine.Sync)
            {
                var adapter = __IdentifyByName
                    ? machine.NetworkAdapters.FirstOrDefault(a => string.Equals(a.Name, AdapterName, StringComparison.OrdinalIgnoreCase))
                    : machine.NetworkAdapters.FirstOrDefault(a => string.Equals(a.DeviceId, DeviceId, StringComparison.OrdinalIgnoreCase));
                log = adapter == null
                    ? $"{machine.Name}: no adapter {(__IdentifyByName ? AdapterName : DeviceId)}."
                    : $"{machine.Name}: Set-iSCSIPortSettings -AdapterName '{adapter.Name}' ({(Embedded ? "embedded" : "machine")} script).";
                if (adapter != null)
                    machine.ScriptRuns.Add($"Set-iSCSIPortSettings -AdapterName '{adapter.Name}'");
                if (!string.IsNullOrEmpty(OutputFile))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(OutputFile)));
                    File.AppendAllText(OutputFile, log + Environment.NewLine);
                }
                return new RemoteActionResult { State = StateOf(adapter != null) };
            }
        }
    }

    /// <summary>
    /// Pins the iSCSI initiator node name of ComputerName to the one it has now, so that a later
    /// rename of the machine leaves it unchanged.
    /// </summary>
    public class PinIscsiInitiatorIqnInstallAction : RemoteAction<RemoteActionResult>
    {
        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                machine.IscsiInitiatorName = machine.GetIscsiInitiatorName();
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }
}
