/*
 * Extends the base OS settings for a single SSV server with a VD member. VD's settings are stored,
 * restored, validated and summarised along with the inherited ones. The constructor turns on the
 * cache-size and virtualization-only questions and relaxes the mirror-role and fiber-channel
 * rules. SkipDedupOption is derived from InstallConfiguration.SkipFeatures, which
 * ServerSideTemplateFragment.SkippedFeatures fills in from the target's OS edition.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EvveVex.Integrations.Common.Management;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Templates.BaseOs;
using EvveVex.SmartDeployment.Templates.Helpers;
using EvveVex.SmartDeployment.Templates.ClusterVD;

namespace EvveVex.SmartDeployment.Templates.SSV.ServerSide
{
  public class Configuration : BaseOs.Configuration
  {
    public ClusterVD.Configuration VD = new ClusterVD.Configuration();

    public Configuration()
    {
      AskCacheSize = true;
      AskVirtualizationOnly = true;
      MirrorRoleNotRequired = true;
      FiberChannelAllowsFrontEndRole = true;
      ServerSteps = StepProperties.SingleServerStepNames;
    }

    /// <summary>
    /// True only when SkipFeatures is non-null and contains the dedup feature. A null array, which
    /// SkippedFeatures leaves for non-matching editions, gives false.
    /// </summary>
    public bool SkipDedupOption
    {
      get { return InstallConfiguration.SkipFeatures != null && InstallConfiguration.SkipFeatures.Contains(ServerComponent.MSFT_DedupFeature);  }
    }
    
    /// <summary>
    /// A name the base accepts ends the call here. Every other name is passed to VD, and the method
    /// then returns true.
    /// </summary>
    public override bool Restore(string name, string value)
    {
      if (base.Restore(name, value))
        return true;

      ((StorableItem)VD).Restore(name, value);
      return true;
    }

    public override void Store(StringBuilder storage)
    {
      // Base settings are written first and VD's settings after them, into the same builder.
      base.Store(storage);

      ((StorableItem)VD).Store(storage);
    }
    
    public override IEnumerable<ValidationResult> Validate()
    {
      //Common part
      foreach (var result in base.Validate())
        yield return result;

      //Virtual disk
      foreach (var result in VD.Validate())
        yield return result;
    }

    /// <summary>
    /// Builds a fresh report. It keeps only the first item of the base summary, then adds cache
    /// size, an optional virtualization-only line, and VD's name, size and dedup state. Example:
    /// with VirtualizationOnly[0] false the disk-name item sits at index 2; with it true, at index
    /// 3.
    /// </summary>
    public override ConfigurationReport GetSummary(string summaryName)
    {
      var report = new ConfigurationReport();

      var disk = base.GetSummary(string.Empty);

      //1. Server to be connected with SAN
      report.Items.Add(disk.Items[0]);

      //2. CacheSize
      report.Items.Add(new ConfigurationReportItem { Name = ConfigurationBase.CACHE_SIZE, Description = CacheSize[0] });

      //3. Virtualization only
      if (VirtualizationOnly[0])
        report.Items.Add(new ConfigurationReportItem { Name = ConfigurationBase.VIRTUALIZATION_ONLY, Description = bool.TrueString });

      //4.
      report.Items.Add(new ConfigurationReportItem { Name = ConfigurationBase.VIRTUAL_DISK_NAME, Description = VD.StorageDiskName });
      report.Items.Add(new ConfigurationReportItem { Name = ConfigurationBase.VIRTUAL_DISK_SIZE, Description = VD.StorageDiskSize });
      report.Items.Add(new ConfigurationReportItem { Name = ConfigurationBase.DATA_DEDUP, Description = (VD.EnableDedupe ? "Enabled" : "Disabled") });

      return report;
    }
  }
}
