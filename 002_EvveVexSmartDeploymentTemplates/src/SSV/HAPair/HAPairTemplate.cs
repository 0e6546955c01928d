/*
 * Builds the HAPair deployment by registering, on one shared BaseOs fragment, a fixed sequence of
 * step handlers. The sequence is a configuration lookup, then connectivity and software and
 * hardware prerequisite checks, then adapter setup, then SSV installation with a reboot and a
 * service check, and last SSV configuration without loopback. The step layout comes from the
 * HAPair resource, which Meta passes through ApplyFragments. The constructor also attaches a
 * witness storage configuration with the postfix "_witness".
 */
using EvveVex.SmartDeployment.Actions;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.BaseOs;
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs;
using EvveVex.SmartDeployment.Templates.Helpers;
using EvveVex.SmartDeployment.Templates.ClusterStorage;

namespace EvveVex.SmartDeployment.Templates.SSV.HAPair
{
  public class HAPairTemplate : ActionTemplate<Configuration>
  {
    protected readonly BaseOsTemplateFragment BaseOsTemplate;

    public HAPairTemplate()
      : base()
    {
      BaseOsTemplate = new BaseOsTemplateFragment(this);
      // Configuration must already exist once the base constructor returns, because it is
      // dereferenced here. The witness settings are fixed per template and are not read from
      // stored input.
      Configuration.WitnessConfiguration = new ClusterStorage.Configuration
      {
        postfix = "_witness"
      };
    }

    public override string[] Meta
    {
      get
      {
        return ApplyFragments(new string[] { ResourcesSSV.HAPair });
      }
    }

    public override void SetMethods()
    {
      // Every step-scoped check below gets this same array of step names from the configuration.
      string[] steps = Configuration.ServerSteps;

      BaseOsTemplate.GetConfiguration();

      //Prerequisites
      BaseOsTemplate.CheckConnectivity();
      BaseOsTemplate.Validation_Software_CleanInstallation(steps);
      BaseOsTemplate.Validation_Software_Powershell(steps);
      BaseOsTemplate.Validation_Software_NetFramework(steps);
      BaseOsTemplate.Validation_Software_Windows(steps);
      BaseOsTemplate.Validation_Hardware_CPU(steps);
      BaseOsTemplate.Validation_Hardware_RAM(steps);
      BaseOsTemplate.Validation_Hardware_DiskSpace(steps);
      BaseOsTemplate.Validation_Hardware_NICs(steps);
      BaseOsTemplate.Validation_Hardware_UnformattedDrive(steps);

      //Setup
      BaseOsTemplate.AdapterConfiguration();
      BaseOsTemplate.ConfigureAdapters();

      //Installation
      BaseOsTemplate.Installation_SSV_InstallerCompatibility();
      BaseOsTemplate.Installation_SSV();
      BaseOsTemplate.Reboot_SSV();
      BaseOsTemplate.Validation_Service_Available();

      //Configuration
      BaseOsTemplate.Installation_SSVConfig_WithoutLoopback();
    }
  }
}
