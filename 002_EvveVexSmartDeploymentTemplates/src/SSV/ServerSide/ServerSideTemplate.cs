/*
 * Registers the single-node server-side deployment. ServerSideTemplateFragment supplies three
 * steps (configuration lookup, edition-based feature skipping and ConfigureVirtualSan), and all
 * three write into the same Configuration object. BaseOsTemplateFragment supplies the remaining
 * prerequisite, adapter, feature, installation, cache, node and port steps. The sequence ends by
 * validating and then creating a disk from Configuration.VD under the VDisk step names.
 */
using EvveVex.SmartDeployment.Actions;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.BaseOs;
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs;
using EvveVex.SmartDeployment.Templates.Helpers;
using EvveVex.SmartDeployment.Templates.ClusterStorage;

namespace EvveVex.SmartDeployment.Templates.SSV.ServerSide
{
  public class ServerSideTemplate : ActionTemplate<Configuration>
  {
    protected readonly BaseOsTemplateFragment BaseOsTemplateFragment;
    protected readonly ServerSideTemplateFragment ServerSideTemplateFragment;

    public ServerSideTemplate()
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
        return ApplyFragments(new string[] { ResourcesSSV.ServerSide });
      }
    }

    public override void SetMethods()
    {
      string[] steps = Configuration.ServerSteps;

      // Unlike the base fragment's GetConfiguration used by the HAPair template, this lookup also
      // writes the node's fully qualified name into WorkingNode and VD.diskServerName.
      ServerSideTemplateFragment.GetConfiguration(Configuration);

      //Prerequisites
      BaseOsTemplateFragment.CheckConnectivity();
      BaseOsTemplateFragment.Validation_Software_CleanInstallation(steps);
      BaseOsTemplateFragment.Validation_Software_Powershell(steps);
      BaseOsTemplateFragment.Validation_Software_NetFramework(steps);
      BaseOsTemplateFragment.Validation_Software_Windows(steps);
      // Registered after the Windows check and before the hardware checks. It sets
      // InstallConfiguration.SkipFeatures, which SkipDedupOption reads.
      ServerSideTemplateFragment.SkippedFeatures(Configuration.InstallConfiguration);
      BaseOsTemplateFragment.Validation_Hardware_CPU(steps);
      BaseOsTemplateFragment.Validation_Hardware_RAM(steps);
      BaseOsTemplateFragment.Validation_Hardware_DiskSpace(steps);
      BaseOsTemplateFragment.Validation_Hardware_UnformattedDrive(steps);

      //Setup
      BaseOsTemplateFragment.AdapterConfiguration();
      BaseOsTemplateFragment.ConfigureAdapters();

      //Installation
      BaseOsTemplateFragment.Reboot_Features();
      // Feature installs follow Reboot_Features and come before the SSV installation, its reboot
      // and the service-availability check.
      BaseOsTemplateFragment.InstallMpioFeature();
      BaseOsTemplateFragment.InstallDedupeFeature();
      BaseOsTemplateFragment.Installation_MPIO();
      BaseOsTemplateFragment.Installation_SSV_InstallerCompatibility();
      BaseOsTemplateFragment.Installation_SSV();
      BaseOsTemplateFragment.Reboot_SSV();
      BaseOsTemplateFragment.Validation_Service_Available();

      //Configuration
      ServerSideTemplateFragment.ConfigureVirtualSan(Configuration);
      BaseOsTemplateFragment.ConfigureCache();
      BaseOsTemplateFragment.Installation_SSVConfig_Node();
      BaseOsTemplateFragment.Installation_SSVConfig_Ports();

      //VDisk
      BaseOsTemplateFragment.StorageTemplate.ValidateDiskName("VDisk^Validate", Configuration.VD);
      BaseOsTemplateFragment.StorageTemplate.CreateVDisk("VDisk", Configuration.VD);
    }
  }
}
