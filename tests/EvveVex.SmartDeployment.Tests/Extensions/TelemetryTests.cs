/*
 * Checks the telemetry log helpers. Events written to a log file are exported as a JSON array, and
 * two comparison helpers report whether switch and network parameter lists differ. Each test
 * points the static log path into its own temporary folder, which Dispose removes with everything
 * in it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using EvveVex.SmartDeployment.Telemetry.Common;
using EvveVex.SmartDeployment.Telemetry.Common.Clients;
using Xunit;

namespace EvveVex.SmartDeployment.Tests.Extensions
{
    public class TelemetryTests : IDisposable
    {
        /// <summary>
        /// New per test instance, so each test writes its log into a folder of its own.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public TelemetryTests()
        {
            // LogFilePath is static, so this assignment redirects every later write in the process
            // until another test sets it.
            Tools.LogFilePath = Path.Combine(_folder, "events.log");
        }

        public void Dispose()
        {
            // Directory.Delete throws on a missing folder, and a test may never create this one.
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, true);
        }

        [Fact]
        public void TheEventsAreExportedInOrderToTheNamedFileWithPasswordsHidden()
        {
            var password = new System.Security.SecureString();
            foreach (var c in "Secret1!")
                password.AppendChar(c);

            Tools.WriteTelemetryLog("Application started", new TmyEventParam { Name = "Version", Value = "1.2.3.4" });
            Tools.WriteTelemetryLog("Section edited",
                new TmyEventParam { Name = "CpuCount", Value = 4 },
                new TmyEventParam { Name = "AdministratorPassword", Value = password },
                new TmyEventParam { Name = "Hosts", Value = new[] { new Tools.HypervizorComputerName { Id = "h1", ComputerName = "EVVEVEX-HV01" } } });
            Tools.WriteTelemetryLog("Wizard finished");

            // The target's subfolder is not created here; the test expects the export to produce
            // the file inside it.
            var export = new FileInfo(Path.Combine(_folder, "plugin", "SmartDeploymentEvents.json"));
            Tools.ExportTelemetryLog(export);

            // The export is expected to be an array in write order. Each element holds Event and a
            // Params object keyed by parameter name. A secure string reads as <hidden>, nested
            // objects keep their properties, and the plain text does not reach the log file
            // either.
            var events = JsonDocument.Parse(File.ReadAllText(export.FullName)).RootElement.EnumerateArray().ToArray();
            Assert.Equal(new[] { "Application started", "Section edited", "Wizard finished" }, events.Select(e => e.GetProperty("Event").GetString()));
            Assert.Equal("1.2.3.4", events[0].GetProperty("Params").GetProperty("Version").GetString());
            var edited = events[1].GetProperty("Params");
            Assert.Equal(4, edited.GetProperty("CpuCount").GetInt32());
            Assert.Equal("<hidden>", edited.GetProperty("AdministratorPassword").GetString());
            Assert.Equal("EVVEVEX-HV01", edited.GetProperty("Hosts")[0].GetProperty("ComputerName").GetString());
            Assert.DoesNotContain("Secret1!", File.ReadAllText(Tools.LogFilePath));
        }

        [Fact]
        public void SwitchesAndNetworksCompareByTheirContent()
        {
            // Names run SWITCH_01, SWITCH_02 and so on from the index, so two lists built here
            // pair the same names and differ only in their values.
            TmyEventParam Switches(params string[] values) => new TmyEventParam
            {
                Name = "Switches",
                Value = values.Select((v, i) => new TmyEventParam { Name = $"<HYPERVISOR_01>/SWITCH_{i + 1:00}", Value = v }).ToArray()
            };
            TmyEventParam Networks(int vlan) => new TmyEventParam
            {
                Name = "Networks",
                Value = new[] { new Tools.NetParamsForTmyHolder { Name = "Mirror", Cidr = 24, VlanId = vlan, UseDhcp = false } }
            };

            // IsChanged is read by reflection and holds a string, which is compared with
            // bool.FalseString or bool.TrueString.
            string Changed(object value) => (string)value.GetType().GetProperty("IsChanged").GetValue(value);

            Assert.Equal(bool.FalseString, Changed(Tools.ComputeIsChangedForSwitches(Switches("a/1", "b/2"), Switches("a/1", "b/2"))));
            Assert.Equal(bool.TrueString, Changed(Tools.ComputeIsChangedForSwitches(Switches("a/1", "b/2"), Switches("a/1", "b/3"))));
            Assert.Equal(bool.FalseString, Changed(Tools.ComputeIsChangedForNetworks(Networks(10), Networks(10))));
            Assert.Equal(bool.TrueString, Changed(Tools.ComputeIsChangedForNetworks(Networks(10), Networks(20))));
        }
    }
}
