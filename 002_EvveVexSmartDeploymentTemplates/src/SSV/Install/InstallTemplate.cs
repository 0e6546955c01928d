/*
 * Registers the install-only flow: configuration lookup, software and hardware prerequisite
 * checks, installer version, installation, and finally a RebootAfterSSV step. The Configuration's
 * SkipReboot flag decides whether that last step asks for a reboot.
 */
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.BaseOs;

namespace EvveVex.SmartDeployment.Templates.SSV.Install
{
  public class InstallTemplate : ActionTemplate<Configuration>
  {
    protected readonly BaseOsTemplateFragment BaseOsTemplate;

    public InstallTemplate()
      : base()
    {
      BaseOsTemplate = new BaseOsTemplateFragment(this);
    }

    public override string[] Meta
    {
      get
      {
        return ApplyFragments(new string[] { ResourcesSSV.SSVInstall });
      }
    }

    public override void SetMethods()
    {
      string[] steps = Configuration.ServerSteps;

      BaseOsTemplate.GetConfiguration();

      BaseOsTemplate.Validation_Software_Powershell(steps);
      BaseOsTemplate.Validation_Software_NetFramework(steps);
      BaseOsTemplate.Validation_Software_Windows(steps);

      BaseOsTemplate.Validation_Hardware_CPU(steps);
      BaseOsTemplate.Validation_Hardware_RAM(steps);
      BaseOsTemplate.Validation_Hardware_DiskSpace(steps);

      BaseOsTemplate.InstallerVersion();
      BaseOsTemplate.Installation_SSV_Installer(steps, true, false, true);

      // The delegate reads SkipReboot when the step executes, not when SetMethods runs. A value
      // restored after registration therefore still takes effect: true gives NoAction, false gives
      // Reboot.
      SetMethod(@"RebootAfterSSV", delegate(OperationAction parent)
      {
        // 2. reboot computer, NoAction
        return (Configuration.SkipReboot ? OperationActionResult.NoAction : OperationActionResult.Reboot);
      });
    }
  }
}
