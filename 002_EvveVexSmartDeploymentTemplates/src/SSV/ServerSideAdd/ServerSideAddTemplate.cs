/*
 * Registers the steps of the server-side add flow. It mirrors ServerSideTemplate but uses
 * BaseOsNodeTemplateFragment for the base steps. Between cache configuration and node setup it
 * checks connectivity to the server group and then appends to it. ServerSideTemplateFragment from
 * the ServerSide folder still supplies the configuration lookup, feature skipping and
 * ConfigureVirtualSan steps, and all of them write into the shared Configuration. Configuration
 * here is the ServerSideAdd subclass, so Server2 and DisableAutoLogin show up in its summary.
 */
using EvveVex.SmartDeployment.Actions;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs;
using EvveVex.SmartDeployment.Templates.BaseOs;
using EvveVex.SmartDeployment.Templates.Helpers;
using EvveVex.SmartDeployment.Templates.ClusterStorage;

namespace EvveVex.SmartDeployment.Templates.SSV.ServerSideAdd
{
  public class ServerSideAddTemplate : ActionTemplate<Configuration>
  {
    protected readonly BaseOsNodeTemplateFragment BaseOsNodeTemplateFragment;
    /// <summary>
    /// The name suggests an add flow, but the type is the plain ServerSide fragment, so its steps
    /// bind to that fragment's default "ServerOne^..." step names.
    /// </summary>
    protected readonly ServerSide.ServerSideTemplateFragment ServerSideAddTemplateFragment;

    public ServerSideAddTemplate()
      : base()
    {
      BaseOsNodeTemplateFragment = new BaseOsNodeTemplateFragment(this);
      ServerSideAddTemplateFragment = new ServerSide.ServerSideTemplateFragment(this);
      // Set after the base constructor has created Configuration, with the same "_witness" postfix
      // the other SSV templates use.
      Configuration.WitnessConfiguration = new ClusterStorage.Configuration
      {
        postfix = "_witness"
      };
    }

    public override string[] Meta
    {
      get
      {
        return ApplyFragments(new string[] { ResourcesSSV.ServerSideAdd });
      }
    }

    public override void SetMethods()
    {
      string[] steps = Configuration.ServerSteps;

      // Registered first; its step fills in WorkingNode and VD.diskServerName.
      ServerSideAddTemplateFragment.GetConfiguration(Configuration);

      //Prerequisites
      BaseOsNodeTemplateFragment.CheckConnectivity();
      BaseOsNodeTemplateFragment.Validation_Software_CleanInstallation(steps);
      BaseOsNodeTemplateFragment.Validation_Software_Powershell(steps);
      BaseOsNodeTemplateFragment.Validation_Software_NetFramework(steps);
      BaseOsNodeTemplateFragment.Validation_Software_Windows(steps);
      // Fills InstallConfiguration.SkipFeatures from the OS edition. It is registered before the
      // hardware checks and before InstallDedupeFeature.
      ServerSideAddTemplateFragment.SkippedFeatures(Configuration.InstallConfiguration);
      BaseOsNodeTemplateFragment.Validation_Hardware_CPU(steps);
      BaseOsNodeTemplateFragment.Validation_Hardware_RAM(steps);
      BaseOsNodeTemplateFragment.Validation_Hardware_DiskSpace(steps);
      BaseOsNodeTemplateFragment.Validation_Hardware_UnformattedDrive(steps);

      //Setup
      BaseOsNodeTemplateFragment.AdapterConfiguration();
      BaseOsNodeTemplateFragment.ConfigureAdapters();

      //Installation
      BaseOsNodeTemplateFragment.Reboot_Features();
      BaseOsNodeTemplateFragment.InstallMpioFeature();
      BaseOsNodeTemplateFragment.InstallDedupeFeature();
      BaseOsNodeTemplateFragment.Installation_MPIO();
      BaseOsNodeTemplateFragment.Installation_SSV_InstallerCompatibility();
      BaseOsNodeTemplateFragment.Installation_SSV();
      BaseOsNodeTemplateFragment.Reboot_SSV();
      BaseOsNodeTemplateFragment.Validation_Service_Available();

      //Configuration
      ServerSideAddTemplateFragment.ConfigureVirtualSan(Configuration);
      BaseOsNodeTemplateFragment.ConfigureCache();

      //Server group
      BaseOsNodeTemplateFragment.CheckServerGroupConnectivity();
      BaseOsNodeTemplateFragment.AppendToServerGroup();

      //Node
      BaseOsNodeTemplateFragment.Installation_SSVConfig_Node();
      BaseOsNodeTemplateFragment.Installation_SSVConfig_Ports();

      //VDisk
      BaseOsNodeTemplateFragment.StorageTemplate.ValidateDiskName("VDisk^Validate", Configuration.VD);
      BaseOsNodeTemplateFragment.StorageTemplate.CreateVDisk("VDisk", Configuration.VD);
    }
  }
}
