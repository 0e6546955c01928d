using System;
using System.IO;
using System.Linq;
using System.Net;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Workflow.Drivers;
using EvveVex.SmartDeployment.Stubs.Estate;
using EvveVex.SmartDeployment.Templates;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.vCenterPlugin;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

namespace EvveVex.SmartDeployment.Tests.Templates
{
    /// <summary>
    /// The vCenter plug-in installed on the servers of a server group of two, and its update planned.
    /// The servers are estate machines under names that never reach a name service.
    /// </summary>
    [Collection(TemplateRun.Collection)]
    public class VcpRunTests : IDisposable
    {
        private static readonly NetworkCredential Credential = new NetworkCredential("vcpadmin", "Vcp-Passw0rd");

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "vcp-" + Guid.NewGuid().ToString("N"));

        private readonly EstateMachine[] _servers;

        public VcpRunTests()
        {
            Estate.Reset();
            Directory.CreateDirectory(_folder);
            _servers = new[] { "vcp-a", "vcp-b" }.Select(name => Estate.Current.AddMachine(name, Credential)).ToArray();
            var group = EstateServerGroup.Install(_servers[0], new Version(15, 0, 1600, 0), "Standard").Group;
            var second = EstateServerGroup.Install(_servers[1], new Version(15, 0, 1600, 0), "Standard");
            second.Group = group;
            group.Servers.Add(second);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
            Estate.Reset();
        }

        /// <summary>
        /// A setup program of the plug-in: a small program whose version resource names the
        /// plug-in and <paramref name="version"/> (what both the template and the setup's reader look at).
        /// </summary>
        private string Setup(string version)
        {
            var source = "[assembly: System.Reflection.AssemblyProduct(\"" + VCPResources.VCPProductName + "\")]\n"
                + "[assembly: System.Reflection.AssemblyCompany(\"EvveVex\")]\n"
                + "[assembly: System.Reflection.AssemblyFileVersion(\"" + version + "\")]\n"
                + "[assembly: System.Reflection.AssemblyInformationalVersion(\"" + version + "\")]\n"
                + "class Setup { static void Main() { } }\n";
            var compilation = CSharpCompilation.Create("VcpSetup", new[] { CSharpSyntaxTree.ParseText(source) },
                new[] { MetadataReference.CreateFromFile(typeof(object).Assembly.Location) },
                new CSharpCompilationOptions(OutputKind.ConsoleApplication));
            var path = Path.Combine(_folder, $"VcpSetup-{version}.exe");
            using (var file = File.Create(path))
            using (var resources = compilation.CreateDefaultWin32Resources(true, true, null, null))
            {
                Assert.True(compilation.Emit(file, win32Resources: resources).Success);
            }
            return path;
        }

        private static TemplateRun Run<TConfiguration>(Type template, string setup) where TConfiguration : VCPBaseConfiguration<TConfiguration>, new()
        {
            var run = new TemplateRun(template);
            var configuration = (TConfiguration)run.Template.Configuration;
            configuration.NodeConnection = new StorableConnectionData { Host = "vcp-a", Credential = Credential };
            configuration.EulaAccepted = true;
            configuration.InstallerPath = setup;
            return run;
        }

        [Fact]
        public void ThePluginIsInstalledOnEveryServerAndItsUpdatePlanned()
        {
            using (var run = Run<VCPConfiguration>(typeof(VCPTemplate), Setup("4.0.0.0")))
            {
                Assert.Empty(TemplateRun.UnboundOrUnmapped(run.Template));
                run.Complete("StorageArray");
                var planned = run.Template.StepActionMap.GetActions(run.Template.Steps["Install"]).Where(a => a.Data is OperationAction).Select(a => a.NameKey).ToArray();
                foreach (var server in _servers)
                    Assert.Equal(new[] { "Run", "SetName", "Reboot" }.Select(key => $"Plugins^{server.Name}^{key}"), planned.Where(key => key.StartsWith($"Plugins^{server.Name}^")));
                Assert.Empty(TemplateRun.UnboundOrUnmapped(run.Template));
                run.Complete("Install");
            }
            foreach (var server in _servers)
            {
                Assert.Equal(new Version(4, 0, 0, 0), server.EvveVex.VCenterPlugin.Version);
                Assert.Equal(server.Name, server.EvveVex.VCenterPlugin.Name);
                Assert.False(server.RebootPending);
            }

            // The update plans its work on the servers whose plug-in is older than its setup; its
            // run is not driven here, because replacing the plug-in's files needs the restart that
            // reads the server's clock through System.Management, which runs on Windows only.
            using (var run = Run<VCPUpdateConfiguration>(typeof(VCPUpdateTemplate), Setup("4.1.0.0")))
            {
                run.Complete("StorageArray");
                Assert.Equal(new Version(4, 1, 0, 0), ((VCPUpdateTemplate)run.Template).Configuration.InstallerVersion);
                Assert.All(((VCPUpdateTemplate)run.Template).Configuration.UpdateVCPServersMapping, s => Assert.Equal("4.0.0.0", s.VCPVersion));
                Assert.Equal(8, run.Template.StepActionMap.GetActions(run.Template.Steps["Install"]).Count(a => a.Data is OperationAction));
                Assert.Empty(TemplateRun.UnboundOrUnmapped(run.Template));
            }
        }

        /// <summary>
        /// The licence left unaccepted: the licence step fails and stays, and nothing is installed.
        /// </summary>
        [Fact]
        public void AnUnacceptedLicenceKeepsTheLicenceStep()
        {
            using (var run = Run<VCPConfiguration>(typeof(VCPTemplate), Setup("4.0.0.0")))
            {
                ((VCPTemplate)run.Template).Configuration.EulaAccepted = false;
                Assert.Equal(ActionBlockRunResult.Failed, run.RunTo("EULA"));
                Assert.Equal("EULA", run.SelectedStep);
                Assert.Equal(Resources.EulaNotAcceptedMessage, run.Action("Eula").Details.Text);
            }
            Assert.All(_servers, server => Assert.Null(server.EvveVex.VCenterPlugin));
        }
    }
}
