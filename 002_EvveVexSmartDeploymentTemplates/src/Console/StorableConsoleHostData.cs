/*
 * Console host record that adds nothing to its StorableHostData base.
 */
using EvveVex.SmartDeployment.Templates.Config;

namespace EvveVex.SmartDeployment.Templates.Console
{
  public class StorableConsoleHostData : StorableHostData
  {
    public StorableConsoleHostData()
    {
    }
  }
}
