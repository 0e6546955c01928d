/*
 * Overrides SetMethods to call three BaseOsTemplate members in order: connectivity check,
 * configuration read, adapter configuration.
 */
using EvveVex.SmartDeployment.Templates.SSV.HAPair;

namespace EvveVex.SmartDeployment.Templates.Test
{
  public class HAPairTestTemplate : HAPairTemplate
  {
    public override void SetMethods()
    {
      BaseOsTemplate.CheckConnectivity();
      BaseOsTemplate.GetConfiguration();
      BaseOsTemplate.AdapterConfiguration();
    }
  }
}
