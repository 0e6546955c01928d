/*
 * Describes SMP update settings as a list of hosts, each written to XML with its name as an
 * attribute.
 */
using EvveVex.SmartDeployment.Templates.Helpers.XmlTemplate;
using System.Xml.Serialization;

namespace EvveVex.SmartDeployment.Templates.SMP.XmlTemplate
{
    public class SMPUpdateXmlConfigurationTemplate : XmlConfigurationTemplate
    {
        public SMPHost[] SMPHosts
        {
            get; set;
        }
    }
    public class SMPHost
    {
        [XmlAttribute]
        public string Name { get; set; }

    }
}
