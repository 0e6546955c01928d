using EvveVex.SmartDeployment.Templates.Helpers.XmlTemplate;

namespace EvveVex.SmartDeployment.Templates.SSV.ServerSideAdd.XmlTemplate
{
  /// <summary>
  /// XML shape for adding a node: it adds the group server name and the iSCSI auto-login flag.
  /// </summary>
  public class HciNodeAddXmlConfigurationTemplate : Helpers.XmlTemplate.XmlConfigurationTemplate
  {
    public bool VirtualizationComponentsOnly { get; set; }

    public string SANsymphonyServerName { get; set; }

    public bool DisableISCSIAutoLogin { get; set; }

    public VirtualDisk VirtualDisk { get; set; }

    public HciServer HciServer { get; set; }
  }
}
