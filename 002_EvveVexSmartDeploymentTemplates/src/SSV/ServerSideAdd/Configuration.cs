/*
 * Reuses the server-side settings but turns the mirror-role requirement back on. It also adds
 * server-group and iSCSI auto-login lines to the summary.
 */
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Templates.ClusterStorage;
using System;
using System.Collections.Generic;

namespace EvveVex.SmartDeployment.Templates.SSV.ServerSideAdd
{
  public class Configuration : ServerSide.Configuration
  {
    public Configuration()
      : base()
    {
      //Inactive
      MirrorRoleNotRequired = false;
    }

    public override ConfigurationReport GetSummary(string summaryName)
    {
      var report = new ConfigurationReport();
      report.Items.AddRange(base.GetSummary(string.Empty).Items);

      //insert SANsymphony server
      var diskIndex = report.Items.FindIndex(i => i.Name.Equals(ConfigurationBase.VIRTUAL_DISK_NAME));
      report.Items.InsertRange(diskIndex, new[] {
        new ConfigurationReportItem { Name = ConfigurationBase.SERVERGROUP, Description = Server2.Host},
        new ConfigurationReportItem { Name = ConfigurationBase.ISCSI_AUTO_LOGIN, Description = (DisableAutoLogin ? "Disabled" : "Enabled") }
      });

      return report;
    }
  }
}
