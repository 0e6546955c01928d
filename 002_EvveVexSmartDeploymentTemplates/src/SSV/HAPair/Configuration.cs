/*
 * Sets two inherited flags at construction so the HAPair deployment lets fiber channel take the
 * front-end role and does not require a loopback.
 */
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Templates.BaseOs;

namespace EvveVex.SmartDeployment.Templates.SSV.HAPair
{
  public class Configuration : BaseOs.Configuration
  {
    public Configuration()
    {
      FiberChannelAllowsFrontEndRole = true;
      LoopBackNotRequired = true;
    }
  }
}
