/*
 * Deserializes a Proxmox guest configuration template from an XML file. The root type carries the
 * version, scenario, hypervisors, network, pools, VM settings and cluster address.
 * XmlTemplateReader<T> accepts any subtype of this template type. It checks that the file exists
 * and then reads the file with an XmlSerializer for T.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using EvveVex.SmartDeployment.Templates.GuestOs;

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS.XmlTemplate
{
    public class XmlConfigurationTemplate
    {
        [XmlAttribute]
        public string Version { get; set; }

        public ProxmoxHostConfigurationXml[] Hypervisors { get; set; }

        /// <summary>
        /// The enum attribute is read by member name, so the text must match a
        /// ProxmoxGuestOsConfigurationScenario member.
        /// </summary>
        [XmlAttribute]
        public ProxmoxGuestOsConfigurationScenario Scenario { get; set; }

        public NetworkConfiguration Network { get; set; }

        public PoolInfo[] PoolConfig { get; set; }

        public VmConfiguration VM { get; set; }
        public string ClusterAddress { get; set; }
    }

    public static class XmlTemplateReader<TXmlConfiguration> where TXmlConfiguration : XmlConfigurationTemplate, new()
    {
        public static TXmlConfiguration DeserializeXmlTemplate(string fileName)
        {
            if (!File.Exists(fileName))
            {
                throw new Exception(string.Format(GuestOsResources.FailedFindFile, fileName));
            }

            // With no XmlRoot attribute, the expected root element name comes from T's type name,
            // so a subtype like ProxmoxXmlConfigurationTemplate expects a different root than the
            // base type.
            XmlSerializer xs = new XmlSerializer(typeof(TXmlConfiguration));
            using (FileStream streamReader = File.OpenRead(fileName))
            {
                // using disposes the stream even when Deserialize throws, for example with
                // InvalidOperationException on malformed XML.
                return (TXmlConfiguration)xs.Deserialize(streamReader);
            }
        }
    }

    /// <summary>
    /// This adds no members. As a separate type it changes only the default root element name when
    /// used as TXmlConfiguration.
    /// </summary>
    public class ProxmoxXmlConfigurationTemplate : XmlConfigurationTemplate
    {
        
    }
}
