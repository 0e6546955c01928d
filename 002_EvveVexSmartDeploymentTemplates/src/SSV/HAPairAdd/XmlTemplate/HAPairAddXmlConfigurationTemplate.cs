/*
 * Carries the values of an HAPairAdd XML configuration: a server section, a server name and a flag
 * for disabling iSCSI auto-login.
 */
using EvveVex.SmartDeployment.Templates.Helpers.XmlTemplate;

namespace EvveVex.SmartDeployment.Templates.SSV.HAPairAdd.XmlTemplate
{
    public class HAPairAddXmlConfigurationTemplate : XmlConfigurationTemplate
    {
        /// <summary>
        /// XML configuration for a SansymphonyV server. 
        /// </summary>
        public SsvServer SsvServer { get; set;}
        public string SANsymphonyServerName { get; set; }
        public bool DisableISCSIAutoLogin { get; set; }
    }
}
