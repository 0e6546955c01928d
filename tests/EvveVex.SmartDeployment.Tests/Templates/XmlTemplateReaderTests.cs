/*
 * Checks XmlTemplateReader against XML text written to a temporary file: each test writes its
 * document through Read, deserializes it into HypervXmlConfigurationTemplate, and asserts either
 * the parsed values or the exception thrown. xUnit builds a new instance for every test, so each
 * test gets its own file path, and Dispose removes that file afterwards.
 */
using System;
using System.IO;
using EvveVex.SmartDeployment.Templates.GuestOs;
using EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate;
using Xunit;

namespace EvveVex.SmartDeployment.Tests.Templates
{
    public class XmlTemplateReaderTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so the name is unique per instance
        /// and holds no separators.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");

        /// <summary>
        /// File.Delete does not throw when the file is absent, so disposal also succeeds after the
        /// missing-file test, which never writes one.
        /// </summary>
        public void Dispose() => File.Delete(_path);

        /// <summary>
        /// Every call overwrites the same path, so each of several reads in one test sees only the
        /// latest document.
        /// </summary>
        private HypervXmlConfigurationTemplate Read(string xml)
        {
            File.WriteAllText(_path, xml);
            return XmlTemplateReader<HypervXmlConfigurationTemplate>.DeserializeXmlTemplate(_path);
        }

        [Fact]
        public void ReadsAFileIntoItsClass()
        {
            var template = Read(
                "<HypervXmlConfigurationTemplate Version=\"2\" Scenario=\"HvsanScalability\" DataSourceType=\"Cluster\" EnableMpio=\"true\">" +
                "<Hypervisors><HostConfiguration HostName=\"127.0.0.2\" VmName=\"dcs1\" /></Hypervisors>" +
                "<Network><Networks><NetworkBindingConfiguration Name=\"Mgmt\" DHCP=\"true\">" +
                "<HostBindings><NetworkHostBinding Host=\"127.0.0.2\" ExpertMode=\"yes\" /><NetworkHostBinding Host=\"127.0.0.3\" ExpertMode=\"true\" /></HostBindings>" +
                "</NetworkBindingConfiguration><NetworkBindingConfiguration Name=\"Mirror\" /></Networks></Network>" +
                "<VM CPU=\"4\" RAM=\"8192\" DiskSizeGB=\"80\" /><ClusterAddress>127.0.0.9</ClusterAddress></HypervXmlConfigurationTemplate>");

            Assert.Equal("2", template.Version);
            Assert.Equal(HypervGuestOsConfigurationScenario.HvsanScalability, template.Scenario);
            Assert.Equal(HypervGuestOsConfigurationDataSourceType.Cluster, template.DataSourceType);
            Assert.True(template.EnableMpio);
            Assert.Equal("dcs1", template.Hypervisors[0].VmName);
            // DHCP and ExpertMode stay null when left out; ExpertMode text that is no boolean reads as unset.
            Assert.True(template.Network.Networks[0].DHCP);
            Assert.Null(template.Network.Networks[1].DHCP);
            Assert.Null(template.Network.Networks[0].HostBindings[0].ExpertMode);
            Assert.True(template.Network.Networks[0].HostBindings[1].ExpertMode);
            Assert.Equal(80UL, template.VM.DiskSizeGB);
            Assert.Equal("127.0.0.9", template.ClusterAddress);
        }

        [Fact]
        public void RefusesAMalformedFile()
        {
            // Not well-formed, another root element, and a DHCP value that is no boolean.
            Assert.Throws<InvalidOperationException>(() => Read("<HypervXmlConfigurationTemplate><VM CPU=\"4\"></HypervXmlConfigurationTemplate>"));
            Assert.Throws<InvalidOperationException>(() => Read("<VimXmlConfigurationTemplate />"));
            Assert.Throws<InvalidOperationException>(() => Read(
                "<HypervXmlConfigurationTemplate><Network><Networks><NetworkBindingConfiguration DHCP=\"yes\" /></Networks></Network></HypervXmlConfigurationTemplate>"));
        }

        [Fact]
        public void RefusesAMissingFileWithItsMessage()
        {
            // Assert.Throws requires the exact type, so a subclass such as FileNotFoundException
            // would fail here. Nothing has written _path yet, so the file does not exist.
            var exception = Assert.Throws<Exception>(() => XmlTemplateReader<HypervXmlConfigurationTemplate>.DeserializeXmlTemplate(_path));
            // The expected text comes from the same resource format filled with the path. The
            // Contains check that follows also fails if that format ever drops its placeholder.
            Assert.Equal(string.Format(GuestOsResources.FailedFindFile, _path), exception.Message);
            Assert.Contains(_path, exception.Message);
        }
    }
}
