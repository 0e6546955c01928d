/*
 * The Configuration subclass keeps every server-side setting, but its summary lists only VD's
 * name, size and dedup state. The template registers just four steps: configuration lookup,
 * disk-name validation, port configuration and disk creation. No prerequisite, installation or
 * reboot steps are registered, although the inherited constructor still sets the server-side
 * question flags.
 */
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Templates.BaseOs;
using EvveVex.SmartDeployment.Templates.Helpers;
using EvveVex.SmartDeployment.Templates.SSV.ServerSide;
using EvveVex.SmartDeployment.Templates.ClusterStorage;

namespace EvveVex.SmartDeployment.Templates.SSV.VDiskAdd
{
  public class Configuration : ServerSide.Configuration
  {
    /// <summary>
    /// summaryName is ignored, and nothing from the base summary is included.
    /// </summary>
    public override ConfigurationReport GetSummary(string summaryName)
    {
      var report = new ConfigurationReport();
      report.Items.Add(new ConfigurationReportItem { Name = ConfigurationBase.VIRTUAL_DISK_NAME, Description = VD.StorageDiskName });
      report.Items.Add(new ConfigurationReportItem { Name = ConfigurationBase.VIRTUAL_DISK_SIZE, Description = VD.StorageDiskSize });
      report.Items.Add(new ConfigurationReportItem { Name = ConfigurationBase.DATA_DEDUP, Description = (VD.EnableDedupe ? "Enabled" : "Disabled") });

      return report;
    }
  }

  public class VDiskAddTemplate : ActionTemplate<Configuration>
  {
    protected readonly BaseOsTemplateFragment BaseOsTemplateFragment;
    protected readonly ServerSideTemplateFragment ServerSideTemplateFragment;

    public VDiskAddTemplate()
        : base()
    {
      BaseOsTemplateFragment = new BaseOsTemplateFragment(this);
      ServerSideTemplateFragment = new ServerSideTemplateFragment(this);
      Configuration.WitnessConfiguration = new ClusterStorage.Configuration
      {
        postfix = "_witness"
      };
    }

    public override string[] Meta
    {
      get
      {
        return ApplyFragments(new string[] { ResourcesSSV.VDiskAdd });
      }
    }
    
    public override void SetMethods()
    {
      // The explicit-step overload binds the lookup to the short "Config" step name. The lookup
      // still writes WorkingNode and VD.diskServerName.
      ServerSideTemplateFragment.GetConfiguration("Config", Configuration);

      //Validation
      BaseOsTemplateFragment.StorageTemplate.ValidateDiskName("Validate", Configuration.VD);

      // Port configuration also takes an explicit step name, "Ports", instead of a default one.
      BaseOsTemplateFragment.Installation_SSVConfig_Ports("Ports");

      //VDisk
      BaseOsTemplateFragment.StorageTemplate.CreateVDisk("VDisk", Configuration.VD);
    }
  }
}
