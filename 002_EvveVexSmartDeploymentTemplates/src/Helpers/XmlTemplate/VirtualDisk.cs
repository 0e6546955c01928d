/*
 * XmlSerializer writes Name, SizeGB and Deduplication as attributes of a single element, not as
 * child elements.
 */
using System.Xml.Serialization;

namespace EvveVex.SmartDeployment.Templates.Helpers.XmlTemplate
{
    public class VirtualDisk
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute] 
        public int SizeGB { get; set; }

        [XmlAttribute]
        public bool Deduplication { get; set; }
    }
}
