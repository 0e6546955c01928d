/*
 * Hyperv variant of the XML template, adding one EnableMpio attribute to the shared fields.
 */
using System.Xml.Serialization;

namespace EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate
{
    public class HypervXmlConfigurationTemplate : XmlConfigurationTemplate
    {
		[XmlAttribute]
		public bool EnableMpio { get; set; }
    }
}
