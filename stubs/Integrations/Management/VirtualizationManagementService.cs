// Stand-in: the Hyper-V management (WMI root\virtualization\v2) connection to a host that the
// templates use to trace a virtual machine's ports to their switch and the host's adapters. Every
// call reads the estate machine of the host again.
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using EvveVex.Integrations.Common.Management.root.standardcimv2;
using EvveVex.Integrations.Common.Management.root.virtualization.v2;

namespace EvveVex.Integrations.Common.Management
{
    /// <summary>
    /// What the templates read on a Hyper-V host through its management connection.
    /// </summary>
    public interface IVirtualizationManagementService
    {
        /// <summary>The host name with its DNS domain.</summary>
        string FullyQualifiedName { get; }

        /// <summary>
        /// The objects of the class <typeparamref name="T"/> that meet the WQL condition (as
        /// Name="id", terms joined by AND); all of them for an empty condition.
        /// </summary>
        T[] GetInstances<T>(string condition) where T : VirtualizationObject;

        /// <summary>The objects of the class <typeparamref name="T"/> associated with the object at <paramref name="path"/>.</summary>
        T[] GetAssociators<T>(string path) where T : VirtualizationObject;

        /// <summary>The host's network adapter behind a port of a virtual switch.</summary>
        MSFT_NetAdapter GetHostAdapter(Msvm_EthernetSwitchPort port);

        /// <summary>The IP settings of the network adapter named <paramref name="adapterName"/>.</summary>
        NetIpConfiguration GetNetIpConfiguration(string adapterName, NetPolicyStore store);
    }

    /// <summary>
    /// The Hyper-V management connection to one host by name and credential; a host without
    /// Hyper-V throws InvalidOperationException at each query, as its namespace is missing.
    /// </summary>
    public class VirtualizationManagementService : ManagementService, IVirtualizationManagementService
    {
        /// <summary>
        /// Connects to <paramref name="computerName"/> with <paramref name="credential"/>.
        /// </summary>
        public VirtualizationManagementService(string computerName, NetworkCredential credential)
            : base(computerName, credential)
        {
        }

        /// <summary>
        /// The objects of the class that meet the condition: each term Property="value" (or
        /// 'value', escaped as EscapeParam writes it) compares without case; ArgumentException for
        /// a term of another form or a property the class lacks.
        /// </summary>
        public T[] GetInstances<T>(string condition) where T : VirtualizationObject
        {
            var terms = string.IsNullOrWhiteSpace(condition) ? new string[0] : Regex.Split(condition.Trim(), "\\s+AND\\s+", RegexOptions.IgnoreCase);
            var tests = terms.Select(term =>
            {
                var match = Regex.Match(term.Trim(), "^(\\w+)\\s*=\\s*([\"'])((?:\\\\.|[^\\\\])*?)\\2$");
                var property = match.Success ? typeof(T).GetProperty(match.Groups[1].Value, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) : null;
                if (property == null)
                    throw new ArgumentException($"Invalid query: {typeof(T).Name} WHERE {condition}");
                var value = Regex.Replace(match.Groups[3].Value, "\\\\(.)", "$1");
                return (Func<T, bool>)(instance => string.Equals(Convert.ToString(property.GetValue(instance)), value, StringComparison.OrdinalIgnoreCase));
            }).ToList();
            return HypervView.Read(Machine()).Instances<T>().Where(instance => tests.All(test => test(instance))).ToArray();
        }

        /// <summary>
        /// The objects of the class associated with the object at the path: a virtual machine
        /// and its settings, the settings and its network adapters, an adapter and its
        /// connection, a connection and its switch port, a switch and its ports and settings, a
        /// switch port and the external port it binds.
        /// </summary>
        public T[] GetAssociators<T>(string path) where T : VirtualizationObject
        {
            return HypervView.Read(Machine()).Associators<T>(path).ToArray();
        }

        /// <summary>
        /// The host's adapter that the switch port connects (a vEthernet adapter, or the physical
        /// adapter of an external port); InvalidOperationException when it connects none.
        /// </summary>
        public MSFT_NetAdapter GetHostAdapter(Msvm_EthernetSwitchPort port)
        {
            var machine = Machine();
            lock (machine.Sync)
            {
                var switchPort = machine.Hyperv.Switches.SelectMany(s => s.Ports).FirstOrDefault(p => p.Id.Equals(port?.Name ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                var adapter = switchPort?.AdapterDeviceId == null ? null
                    : machine.NetworkAdapters.FirstOrDefault(a => switchPort.AdapterDeviceId.Equals(a.DeviceId, StringComparison.OrdinalIgnoreCase));
                if (adapter == null)
                    throw new InvalidOperationException($"The switch port '{port?.ElementName}' connects no adapter of {machine.Name}.");
                return MSFT_NetAdapter.From(adapter);
            }
        }
    }
}

namespace EvveVex.SmartDeployment.Common.Management
{
    using EvveVex.Integrations.Common.Management;

    /// <summary>
    /// Opens Hyper-V management connections to hosts.
    /// </summary>
    public static class VirtualizationManagementProxy
    {
        /// <summary>
        /// The Hyper-V management connection to <paramref name="host"/> with
        /// <paramref name="credential"/>; throws as WMI does when the host cannot be reached or
        /// does not let the credential in.
        /// </summary>
        public static IVirtualizationManagementService Connect(string host, NetworkCredential credential)
        {
            return new VirtualizationManagementService(host, credential);
        }
    }
}
