/*
 * Adds three server-side steps to a parent template, each registered with SetMethod as a delegate
 * that runs when its step executes. The configuration step resolves the first server's host to its
 * fully qualified name and stores that name on the Configuration. The ConfigureVirtualSan step
 * finds the remote install path, overwrites a logging config file there through the host's admin
 * share, and sets a rank. The features step reads the OS edition and fills SkipFeatures. Each step
 * has two overloads: one uses a default step name and one takes an explicit step name.
 */
using System;
using EvveVex.Integrations.Common.Management;
using EvveVex.SmartDeployment.Actions;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.BaseOs;
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs;
using System.Collections.Generic;
using System.IO;
using EvveVex.Integrations.Common.Core;

namespace EvveVex.SmartDeployment.Templates.SSV.ServerSide
{
  public class ServerSideTemplateFragment : TemplateFragmentBase
  {
    private readonly BaseOsTemplateFragment _baseOsTemplateFragment;

    public ServerSideTemplateFragment(MetaTemplate parent)
      : base(parent)
    {
      // A second base fragment on the same parent, used here only to call
      // GetConfigurationMethod(0).
      _baseOsTemplateFragment = new BaseOsTemplateFragment(parent);
    }

    public void GetConfiguration(Configuration config)
    {
      GetConfiguration(@"ServerOne^Prerequisites^Config", config);
    }
    public void GetConfiguration(string step, Configuration config)
    {
      SetMethod(step, delegate(OperationAction parent)
      {
        // Index 0 selects the first configured server, and its Host is the machine queried for
        // system information.
        var server = _baseOsTemplateFragment.GetConfigurationMethod(0);

        var getNameAction = new GetSystemInfoInstallAction();
        getNameAction.ComputerName = server.Host;

        var sysInfo = getNameAction.Execute();

        // One lookup feeds both targets, so WorkingNode and VD.diskServerName always hold the same
        // fully qualified name.
        config.VD.diskServerName = config.WorkingNode = sysInfo.FullyQualifiedName;

        parent.Details = string.Format(BaseOsResources.GetConfiguration, server.Host);

        return OperationActionResult.Success;
      });
    }

    public void ConfigureVirtualSan(Configuration config)
    {
      ConfigureVirtualSan(@"ServerOne^Setup^VSAN", config);
    }

    public void ConfigureVirtualSan(string step, Configuration config)
    {
      SetMethod(step, delegate(OperationAction parent)
      {
        // Default, empty Version values are passed, and only the InstallPath of the result is
        // used.
        var executive = new ExecutivePrerequisite();
        executive.ComputerName = config.OperationalServer.Host;
        executive.Version = new Version();
        executive.BuildNumber = new Version();

        var info = executive.Execute();
        // The install path is local to the remote host. The combined path is mapped to that host's
        // admin share, and then the resource text replaces the config file's whole contents.
        var executiveConfigPath = Path.Combine(info.InstallPath, "EvveVex.Executive.CoreLogging.dll.config");

        // Change DC logging to event log only
        File.WriteAllText(new Uri(executiveConfigPath).ToAdminShare(config.OperationalServer.Host).LocalPath,
          ResourcesSSV.EvveVex_Executive_CoreLogging_dll);

        // The rank action runs against the same host after the file has been written.
        var rankAction = new ExecutiveRankInstallAction();
        rankAction.ComputerName = config.OperationalServer.Host;
        rankAction.Rank = 5;
        rankAction.Execute();

        return OperationActionResult.Success;
      });
    }

    public void SkippedFeatures(EvveVex.SmartDeployment.Templates.Install.Configuration config)
    {
      SkippedFeatures(@"ServerOne^Prerequisites^Software^SkippedFeatures", config);
    }

    public void SkippedFeatures(string step, EvveVex.SmartDeployment.Templates.Install.Configuration config)
    {
      SetMethod(step, delegate(OperationAction parent)
      {
        var check = new SystemVersionPrerequisite();
        check.ComputerName = config.OperationalServer.Host;
        check.Versions = new List<FullVersion>() { new FullVersion() };

        var result = check.Execute();

        // If the edition equals Edition.MicrosoftHpcServer2008R2, SkipFeatures becomes a
        // one-element array holding the dedup feature and SkipDedupOption turns true. Any other
        // edition sets it to null, and SkipDedupOption is then false.
        config.SkipFeatures = (
          result.ActualVersion.Edition == Edition.MicrosoftHpcServer2008R2 ?
          new ServerComponent[] { ServerComponent.MSFT_DedupFeature } :
          null);

      return OperationActionResult.Success; });
    }
  }
}
