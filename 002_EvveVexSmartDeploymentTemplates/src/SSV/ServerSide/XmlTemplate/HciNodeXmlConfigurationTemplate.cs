/*
 * XML-bound input for the server-side template: a virtualization-only flag, a VirtualDisk
 * definition and an HciServer entry.
 */
using EvveVex.SmartDeployment.Templates.Helpers.XmlTemplate;

namespace EvveVex.SmartDeployment.Templates.SSV.ServerSide.XmlTemplate
{
  public class HciNodeXmlConfigurationTemplate : Helpers.XmlTemplate.XmlConfigurationTemplate
  {
    public bool VirtualizationComponentsOnly { get; set; }

    public VirtualDisk VirtualDisk { get; set; }

    public HciServer HciServer { get; set; }
  }
}
