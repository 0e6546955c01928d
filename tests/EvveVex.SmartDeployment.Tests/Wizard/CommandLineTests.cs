/*
 * Exercises the command-line parser: each test passes an argument array to the Wizard singleton's
 * ParseArgumets, then reads WizardType and CommandParameters back from it. The returned boolean is
 * true for the modes that open a window (loadtemplate, or no arguments) and false for the
 * unattended verbs. The template-based verbs read the XML file during parsing, so scenario, hosts
 * and addresses come from the file that WriteTemplate writes. A mismatched scenario or a missing
 * required option surfaces as an ArgumentException.
 */
using System;
using System.IO;
using System.Net;
using EvveVex.SmartDeployment.Actions.GuestOs;
using EvveVex.SmartDeployment.HypervWizard.Model;
using EvveVex.SmartDeployment.Templates.GuestOs;
using Xunit;

namespace EvveVex.SmartDeployment.Tests.Wizard
{
    /// <summary>
    /// The wizard's command line: each verb parsed by Wizard.ParseArgumets into its mode and
    /// parameters, and a command line without a required option refused with the parser's message.
    /// </summary>
    public class CommandLineTests : IDisposable
    {
        private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");

        public void Dispose() => File.Delete(_path);

        /// <summary>
        /// This is resolved on every access. The assertions read the last parse's results through
        /// it, so they rely on GetInstance returning the instance that parsed.
        /// </summary>
        private static HypervWizard.Model.Wizard Parser => HypervWizard.Model.Wizard.GetInstance();

        private void WriteTemplate(string scenario)
        {
            // The file has two hosts plus ClusterAddress and InitialConnectionHost, with the
            // scenario interpolated so each test picks the one its verb expects.
            File.WriteAllText(_path,
                $"<HypervXmlConfigurationTemplate Version=\"2\" Scenario=\"{scenario}\" DataSourceType=\"Cluster\">" +
                "<Hypervisors><HostConfiguration HostName=\"127.0.0.2\" VmName=\"dcs1\" /><HostConfiguration HostName=\"127.0.0.3\" VmName=\"dcs2\" /></Hypervisors>" +
                "<ClusterAddress>127.0.0.9</ClusterAddress><InitialConnectionHost>127.0.0.2</InitialConnectionHost></HypervXmlConfigurationTemplate>");
        }

        [Fact]
        public void LoadTemplateOpensTheInteractiveWizardWithTheTemplate()
        {
            WriteTemplate("DeployCluster");

            // The lower-case "core" still maps to OperatingSystemType.Core.
            Assert.True(Parser.ParseArgumets(new[] { "loadtemplate", "-f", _path, "-t", "core", "-w", "Server2022" }));

            // loadtemplate still fills an UnattendedDeployAdd, the same parameter type as the
            // unattended deploy and addnode verbs.
            Assert.Equal(WizardType.LoadTemplate, Parser.WizardType);
            var parameters = Assert.IsType<UnattendedDeployAdd>(Parser.CommandParameters);
            Assert.Equal(_path, parameters.XmlConfigurationPath);
            Assert.Equal(HypervGuestOsConfigurationScenario.DeployCluster, parameters.Scenario);
            Assert.Equal("127.0.0.9", parameters.ClusterAddress);
            // Both HostConfiguration elements of the file become hypervisors.
            Assert.Equal(2, parameters.Hypervisors.Length);
            Assert.Equal(OperatingSystemType.Core, parameters.WinType);
            Assert.Equal(KnownWindowsVersion.Server2022, parameters.WindowsVersion);
            // The interactive UI collects the passwords, so none are taken from the command line.
            Assert.Null(parameters.DcsAdminPassword);
        }

        [Theory]
        [InlineData("deploy", "DeployCluster")]
        [InlineData("addnode", "AddNode")]
        public void DeployAndAddNodeRunUnattendedWithTheirOptions(string verb, string scenario)
        {
            WriteTemplate(scenario);

            // -c takes two values, user name then password, and -s alone sets NsLookupSuppress;
            // --file is the long form of -f.
            Assert.False(Parser.ParseArgumets(new[] { verb, "--file", _path, "-p", "dcs-secret", "-d", "admin-secret", "-c", "admin", "secret", "-s" }));

            Assert.Equal(WizardType.UnattendedDeployAdd, Parser.WizardType);
            var parameters = Assert.IsType<UnattendedDeployAdd>(Parser.CommandParameters);
            Assert.Equal(Enum.Parse<HypervGuestOsConfigurationScenario>(scenario), parameters.Scenario);
            Assert.Equal("127.0.0.2", parameters.InitialConnectionHost);
            Assert.Equal("admin", parameters.Credential.UserName);
            Assert.Equal("secret", parameters.Credential.Password);
            // Wrapping the stored password in a NetworkCredential reads it back as plain text for
            // the comparison.
            Assert.Equal("dcs-secret", new NetworkCredential(string.Empty, parameters.DcsAdminPassword).Password);
            Assert.Equal("admin-secret", new NetworkCredential(string.Empty, parameters.AdministratorPassword).Password);
            Assert.True(parameters.NsLookupSuppress);
            // Defaults of the options left out.
            Assert.Equal(OperatingSystemType.DesktopExperience, parameters.WinType);
            Assert.Equal(KnownWindowsVersion.Server2025, parameters.WindowsVersion);
        }

        [Fact]
        public void DeployRefusesATemplateOfAnotherScenario()
        {
            WriteTemplate("AddNode");

            // The parser checks the file's Scenario against the verb: deploy expects
            // DeployCluster, and this file says AddNode.
            var exception = Assert.Throws<ArgumentException>(() => Parser.ParseArgumets(new[] { "deploy", "-f", _path, "-p", "x", "-d", "y" }));
            Assert.Equal("Wrong Scenario in configuration XML file.", exception.Message);
        }

        [Fact]
        public void UpdateRunsUnattendedAgainstTheServerAddress()
        {
            // -a is read into HostName and -h into WaitHostsDelay.
            Assert.False(Parser.ParseArgumets(new[] { "update", "-a", "127.0.0.5", "-p", "dcs-secret", "-h", "60" }));

            Assert.Equal(WizardType.UnattendedUpdate, Parser.WizardType);
            var parameters = Assert.IsType<UnattendedUpdate>(Parser.CommandParameters);
            Assert.Equal("127.0.0.5", parameters.HostName);
            // No -c was given, so Credential stays null.
            Assert.Null(parameters.Credential);
            Assert.Equal("dcs-secret", new NetworkCredential(string.Empty, parameters.DcsAdminPassword).Password);
            Assert.Equal(60u, parameters.WaitHostsDelay);
            // WaitVirtualDisksDelay was not given on the command line, so its default of 300
            // applies.
            Assert.Equal(300u, parameters.WaitVirtualDisksDelay);
        }

        [Fact]
        public void DownloadRunsUnattendedWithItsImageChoice()
        {
            // "all" maps to WinType.All, and a retry count of -1 is kept as given.
            Assert.False(Parser.ParseArgumets(new[] { "download", "-t", "all", "-w", "Server2019", "-r", "-1" }));

            Assert.Equal(WizardType.UnattendedDownload, Parser.WizardType);
            var parameters = Assert.IsType<UnattendedDownload>(Parser.CommandParameters);
            Assert.Equal(WinType.All, parameters.WindowsType);
            Assert.Equal(WinVersion.Server2019, parameters.WindowsVersion);
            Assert.Equal(-1, parameters.RetryCount);
        }

        [Fact]
        public void NoArgumentsOpensThePlainWizard()
        {
            Assert.True(Parser.ParseArgumets(Array.Empty<string>()));
            Assert.Equal(WizardType.DefaultUI, Parser.WizardType);
        }

        [Fact]
        public void AMissingRequiredOptionIsRefusedWithTheParsersMessage()
        {
            // update without the DcsAdmin password it requires.
            var exception = Assert.Throws<ArgumentException>(() => Parser.ParseArgumets(new[] { "update", "-a", "127.0.0.5" }));

            // The message begins with a fixed prefix and then names the missing option in lower
            // case.
            Assert.StartsWith("Failed to parse commandline.", exception.Message);
            Assert.Contains("dcsadminpassword", exception.Message);
            Assert.Contains("is missing", exception.Message);
        }
    }
}
