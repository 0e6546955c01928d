using System;

using EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public class VimGuestOsConfiguration : GuestOsConfiguration<VimGuestOsConfiguration, VimXmlConfigurationTemplate>
    {
        /// <summary>
        /// Templates older than 3.0.4 are below this minimum schema version.
        /// </summary>
        private readonly Version _minSchemaVersion = new Version(3, 0, 4);
        public override Version MinXmlSchemaVersion => _minSchemaVersion;

        /// <summary>
        /// Saves the configuration to an XML configuration file, from a new template object each time.
        /// </summary>
        public override void SaveToXmlTemplate(string fileName)
        {
            SaveToXmlTemplate(fileName, new VimXmlConfigurationTemplate());
        }
    }
}
