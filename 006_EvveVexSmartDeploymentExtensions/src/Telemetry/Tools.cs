using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EvveVex.SmartDeployment.Telemetry.Common.Clients
{
    /// <summary>
    /// The wizard's telemetry: each event is a line of JSON appended to a local log, and the log is
    /// exported on request to a file that the caller names. Nothing is sent anywhere.
    /// </summary>
    public static class Tools
    {
        private static readonly object LogLock = new object();

        /// <summary>
        /// The local log the events are written to; one JSON object a line.
        /// </summary>
        public static string LogFilePath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EvveVex", "SmartDeployment", "SmartDeploymentEvents.log");

        /// <summary>
        /// Appends an event with its values to the local log. A value that is a secure string is
        /// written as hidden, never in clear.
        /// </summary>
        public static void WriteTelemetryLog(string eventName, params TmyEventParam[] parameters)
        {
            var values = new JsonObject();
            foreach (var parameter in parameters ?? Array.Empty<TmyEventParam>())
            {
                values[parameter.Name] = parameter.Value is SecureString
                    ? JsonValue.Create("<hidden>")
                    : JsonSerializer.SerializeToNode(parameter.Value, parameter.Value?.GetType() ?? typeof(object));
            }

            var line = new JsonObject
            {
                ["Time"] = DateTime.UtcNow.ToString("o"),
                ["Event"] = eventName,
                ["Params"] = values
            }.ToJsonString();

            lock (LogLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(LogFilePath)));
                File.AppendAllText(LogFilePath, line + Environment.NewLine);
            }
        }

        /// <summary>
        /// Writes every event of the local log, in the order written, to the file as one JSON array
        /// (an empty array when nothing was logged).
        /// </summary>
        public static void ExportTelemetryLog(FileInfo destination)
        {
            var events = new JsonArray();
            lock (LogLock)
            {
                if (File.Exists(LogFilePath))
                {
                    foreach (var line in File.ReadAllLines(LogFilePath).Where(l => !string.IsNullOrWhiteSpace(l)))
                        events.Add(JsonNode.Parse(line));
                }
            }

            destination.Directory?.Create();
            File.WriteAllText(destination.FullName, events.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>
        /// Whether the networks changed: compares the networks of two "Networks" values, in order.
        /// </summary>
        public static object ComputeIsChangedForNetworks(TmyEventParam baseValue, TmyEventParam newValue)
        {
            return IsChanged(Describe(baseValue.Value as NetParamsForTmyHolder[]), Describe(newValue.Value as NetParamsForTmyHolder[]));
        }

        /// <summary>
        /// Whether the switches changed: compares the switch entries (name and value) of two
        /// "Switches" values, in any order.
        /// </summary>
        public static object ComputeIsChangedForSwitches(TmyEventParam baseValue, TmyEventParam newValue)
        {
            return IsChanged(DescribeSwitches(baseValue.Value as TmyEventParam[]), DescribeSwitches(newValue.Value as TmyEventParam[]));
        }

        private static IEnumerable<string> Describe(NetParamsForTmyHolder[] networks)
        {
            return (networks ?? Array.Empty<NetParamsForTmyHolder>()).Select(n => JsonSerializer.Serialize(n));
        }

        private static IEnumerable<string> DescribeSwitches(TmyEventParam[] switches)
        {
            return (switches ?? Array.Empty<TmyEventParam>()).Select(s => $"{s.Name}={s.Value}").OrderBy(s => s, StringComparer.Ordinal);
        }

        private static object IsChanged(IEnumerable<string> before, IEnumerable<string> after)
        {
            return new { IsChanged = before.SequenceEqual(after) ? bool.FalseString : bool.TrueString };
        }

        /// <summary>
        /// The settings of one network, as the wizard logs them.
        /// </summary>
        public class NetParamsForTmyHolder
        {
            /// <summary>The network's prefix length.</summary>
            public byte Cidr { get; set; }

            /// <summary>The default gateway, if any.</summary>
            public string DefaultGateway { get; set; }

            /// <summary>The DNS servers.</summary>
            public string[] DnsServers { get; set; }

            /// <summary>The network's name.</summary>
            public string Name { get; set; }

            /// <summary>The subnet mask.</summary>
            public string Netmask { get; set; }

            /// <summary>The network address and its custom ports.</summary>
            public string Network { get; set; }

            /// <summary>The kind of the network.</summary>
            public string NetworkType { get; set; }

            /// <summary>The ports each virtual machine has on the network.</summary>
            public int PortsPerNetwork { get; set; }

            /// <summary>Whether the addresses come from DHCP.</summary>
            public bool UseDhcp { get; set; }

            /// <summary>The VLAN of the network.</summary>
            public int VlanId { get; set; }

            /// <summary>The switches the network is bound to.</summary>
            public string Switch { get; set; }
        }

        /// <summary>
        /// A hypervisor's id with the computer name of its virtual machine.
        /// </summary>
        public class HypervizorComputerName
        {
            /// <summary>The hypervisor's id.</summary>
            public string Id { get; set; }

            /// <summary>The computer name of the virtual machine on it.</summary>
            public string ComputerName { get; set; }

            /// <inheritdoc />
            public override string ToString() => $"{Id}/{ComputerName}";
        }
    }
}
