/*
 * XML-bound input for the HAPair template, holding its servers as an array of SsvServer entries.
 */
using EvveVex.SmartDeployment.Templates.Helpers.XmlTemplate;

namespace EvveVex.SmartDeployment.Templates.SSV.HAPair.XmlTemplate
{
  public class HAPairXmlConfigurationTemplate : Helpers.XmlTemplate.XmlConfigurationTemplate
  {
    public SsvServer[] Servers { get; set; }
  }
}
