/*
 * Holds the settings for a single-server install. It adds a SkipReboot flag to the inherited
 * fields, stores that flag after the base settings and reports only the installer path in its
 * summary.
 */
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Templates.BaseOs;
using EvveVex.SmartDeployment.Templates.Helpers;
using System.Text;

namespace EvveVex.SmartDeployment.Templates.SSV.Install
{
  public class Configuration : BaseOs.Configuration
  {
    public Configuration()
    {
      ServerSteps = StepProperties.SingleServerStepNames;
    }

    public bool SkipReboot
    {
      get;
      set;
    }
    
    public override bool Restore(string name, string value)
    {
      // The base gets the first chance at each name. Only names it rejects are compared with
      // "SkipReboot", and any other name returns false as unknown.
      if (base.Restore(name, value))
        return true;

      if (name == @"SkipReboot")
        SkipReboot = RestoreValue<bool>(value);

      else
        return false;

      return true;
    }

    public override void Store(StringBuilder storage)
    {
      base.Store(storage);

      StoreValue<bool>(storage, @"SkipReboot", SkipReboot);
    }

    public override ConfigurationReport GetSummary(string summaryName)
    {
      // summaryName is ignored; the report holds exactly one item, the first entry of SSVPath.
      return new ConfigurationReport
      {
        Items =
        {
          new ConfigurationReportItem {Name = ConfigurationBase.EVVEVEX_INSTALLER, Description = SSVPath[0]}
        }
      };
    }
  }
}
