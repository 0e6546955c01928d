/*
 * Declares the object shape that XmlSerializer maps to and from a host-integration XML
 * configuration: a template carrying a host array, each host holding flags and a nested
 * SANsymphony server array. Properties marked XmlAttribute become attributes of their element,
 * while the arrays become child elements.
 */
using System.Xml.Serialization;
using EvveVex.SmartDeployment.Templates.Helpers.XmlTemplate;

namespace EvveVex.SmartDeployment.Templates.HostIntegration.XmlTemplate
{
    public class WIKXmlConfigurationTemplate : XmlConfigurationTemplate
    {
        public WIKHost[] WIKHosts
        {
            get;
            set;
        }
    }

    public class WIKHost
    {
        [XmlAttribute]
        public string Name
        {
            get;
            set;
        }

        [XmlAttribute]
        public bool VssHardwareProvider
        {
            get;
            set;
        }

        [XmlAttribute]
        public bool MultipathIO
        {
            get;
            set;
        }

        [XmlAttribute]
        public bool Reboot
        {
            get;
            set;
        }

        [XmlAttribute]
        public bool SkipOnFail
        {
            get;
            set;
        }

        /// <summary>
        /// Without XmlAttribute this array serializes as a SANsymphonyServers element wrapping one
        /// SANsymphony element per entry.
        /// </summary>
        public SANsymphony[] SANsymphonyServers
        {
            get;
            set;
        }
    }

    public class SANsymphony
    {
        [XmlAttribute]
        public string Name
        {
            get;
            set;
        }

        [XmlAttribute]
        public bool SkipOnFail
        {
            get;
            set;
        }
    }
}
