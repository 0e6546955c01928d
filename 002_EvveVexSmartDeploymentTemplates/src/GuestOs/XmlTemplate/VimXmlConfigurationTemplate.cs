/*
 * Vim variant of the XML template, with no fields beyond the shared ones.
 */
namespace EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate
{
    public class VimXmlConfigurationTemplate : XmlConfigurationTemplate
    {}
}
