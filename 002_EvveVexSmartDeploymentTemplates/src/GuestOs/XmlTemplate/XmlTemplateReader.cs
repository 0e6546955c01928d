/*
 * Loads an XML template file into the given template type, throwing a plain Exception with a
 * formatted message when the file is missing. DTDs are ignored and no resolver is set, so no
 * external resources are fetched while reading, and the stream and reader are closed once
 * deserializing is done.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate
{
    public static class XmlTemplateReader<TXmlConfiguration> where TXmlConfiguration : XmlConfigurationTemplate, new()
    {
        #region Public Methods

        public static TXmlConfiguration DeserializeXmlTemplate(string fileName)
        {
            if (!File.Exists(fileName))
                throw new Exception(string.Format(GuestOsResources.FailedFindFile, fileName));

            XmlSerializer serializer = new XmlSerializer(typeof (TXmlConfiguration));
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using (FileStream stream = File.OpenRead(fileName))
            using (XmlReader reader = XmlReader.Create(stream, settings))
            {
                return (TXmlConfiguration) serializer.Deserialize(reader);
            }
        }
        #endregion
    }
}
