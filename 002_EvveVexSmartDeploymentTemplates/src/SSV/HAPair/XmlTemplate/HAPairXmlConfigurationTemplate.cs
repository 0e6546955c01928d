using EvveVex.SmartDeployment.Engine.Common.Xml;
using EvveVex.SmartDeployment.Templates.Helpers.XmlTemplate;
using EvveVex.SmartDeployment.Templates.XmlConfigurationTemplate;

namespace EvveVex.SmartDeployment.Templates.SSV.HAPair.XmlTemplate
{
  /// <summary>
  /// XML shape for the HA pair: the server list.
  /// </summary>
  public class HAPairXmlConfigurationTemplate : Helpers.XmlTemplate.XmlConfigurationTemplate
  {
    public SsvServer[] Servers { get; set; }
  }
}
