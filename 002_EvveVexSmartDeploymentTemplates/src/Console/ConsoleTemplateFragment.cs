/*
 * Registers named validation and installation methods on the template, each keyed
 * "{actionKey}^Step", that work over the hosts in a ConsoleConfiguration. The Connection step
 * resets and sets each host's Succeeded flag and DnsName, and every other host check returns
 * Skipped unless all hosts succeeded. The Detect step records DetectedBuild for hosts that already
 * have the product. CloseConsole, the installer range check and the per-host install actions read
 * DetectedBuild to treat those hosts as updates. InstallConsole registers a step that rebuilds the
 * ENTRYPOINT action children, one per host, and then binds an install method to each new child
 * through SetDynamicMethods.
 */
using System;
using System.Linq;
using EvveVex.SmartDeployment.Actions;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Workflow;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Templates.Helpers;
using EvveVex.SmartDeployment.Templates.Update;

namespace EvveVex.SmartDeployment.Templates.Console
{
  public class ConsoleTemplateFragment : TemplateFragmentBase
  {
    public ConsoleTemplateFragment(MetaTemplate parent)
      : base(parent)
    {
    }

    public void ValidateHosts(ConsoleConfiguration configuration)
    {
      ValidateHosts("Host", configuration);
    }

    /// <summary>
    /// The registered lambdas only read the configuration when they run, so host data filled in by
    /// one step (Succeeded, DnsName, DetectedBuild) is what later steps see.
    /// </summary>
    public void ValidateHosts(string actionKey, ConsoleConfiguration configuration)
    {
      SetMethod(
        $"{actionKey}^Connection",
        (Parent) =>
        {
          // Clearing every flag first means a rerun cannot keep an old success; a host reached
          // after a failure stays false, so the other checks return Skipped.
          configuration.ConsoleHosts.ForEach(h => h.Succeeded = false);

          foreach (var hostData in configuration.ConsoleHosts)
          {
            var actionInstall = new GetSystemInfoInstallAction
            {
              ComputerName = hostData.Host,
              Credential = hostData.Credential
            };

            try
            {
              var result = actionInstall.Execute();
              hostData.DnsName = result.FullyQualifiedName;
              hostData.Succeeded = true;
              Log.Write($"connected: {hostData.Host}");
            }
            catch (Exception ex)
            {
              Log.Write(ex.Message);
              Parent.Details.Text = $"{hostData.Host}: {ex.Message}";

              // Stops at the first unreachable host; hosts after it are not contacted.
              return OperationActionResult.Failure;
            }
          }

          return OperationActionResult.Success;
        });

      SetMethod(
        $"{actionKey}^UniqueHost",
        (Parent) =>
        {
          // DnsName is only filled in by a successful connection, so the duplicate check waits
          // until every host has one.
          if (configuration.ConsoleHosts.Any(c => !c.Succeeded))
          {
            return OperationActionResult.Skipped;
          }

          foreach (var hostData in configuration.ConsoleHosts)
          {
            // The count includes hostData itself, so more than one means another entry resolves to
            // the same name, compared ignoring case. For example, "srv1.corp.local" and
            // "SRV1.CORP.LOCAL" give a count of 2.
            if (configuration.ConsoleHosts.Count(h => h.DnsName.Equals(hostData.DnsName, StringComparison.OrdinalIgnoreCase)) > 1)
            {
              Parent.Details.Text = string.Format(Resources.HostAlreadyExistsMessage, hostData.Host);

              return OperationActionResult.Failure;
            }
          }

          return OperationActionResult.Success;
        });

      SetMethod(
        $"{actionKey}^Version",
        (Parent) =>
        {
          if (configuration.ConsoleHosts.Any(c => !c.Succeeded))
          {
            return OperationActionResult.Skipped;
          }

          var minSystemVersion = WindowsVersions.V2008R2;
          var notSupportedEditions = new System.Collections.Generic.List<Edition>
          {
            Edition.DataCenter,
            Edition.EnterpriseEdition,
            Edition.StandardEdition
          };

          foreach (var hostData in configuration.ConsoleHosts)
          {
            var systemVersion = new SystemVersionPrerequisite
            {
              ComputerName = hostData.Host,
              Credential = hostData.Credential,
              Versions = new System.Collections.Generic.List<FullVersion> { new FullVersion() }
            };

            var systemResult = systemVersion.Execute();
            // A host at exactly V2008R2 needs SP 1 or later: SP 0 fails and SP 1 passes. Any newer
            // version passes whatever its SP.
            if (systemResult.ActualVersion.Version < minSystemVersion ||
                (systemResult.ActualVersion.Version == minSystemVersion && systemResult.ActualVersion.SP < 1))
            {
              Parent.Details.Text = string.Format(Resources.NotSupportedSystemOnMessage, hostData.Host);

              return OperationActionResult.Failure;
            }

            // Hosts whose edition is in the rejected list fail with the same message as an old
            // version.
            if (notSupportedEditions.Contains(systemResult.ActualVersion.Edition))
            {
              Parent.Details.Text = string.Format(Resources.NotSupportedSystemOnMessage, hostData.Host);

              return OperationActionResult.Failure;
            }
          }

          return OperationActionResult.Success;
        });

      SetMethod(
        $"{actionKey}^Detect",
        (Parent) =>
        {
          if (configuration.ConsoleHosts.Any(c => !c.Succeeded)) { return OperationActionResult.Skipped; }

          foreach (var hostData in configuration.ConsoleHosts)
          {
            var actionPrerequisite = new ExecutiveConsolePrerequisite
            {
              ComputerName = hostData.Host,
              Credential = hostData.Credential
            };

            var instResult = actionPrerequisite.Execute();
            // A null build means the product was not found on this host. Such a host skips the
            // build, server and product-type checks and gets no DetectedBuild here.
            if (instResult.ProductBuild != null)
            {
              Log.Write(
                $"{hostData.DnsName}: Build={instResult.ProductBuild} ProductType={instResult.ProductType} Server={instResult.ServerInstalled} Console={instResult.ConsoleInstalled} Cmdlets={instResult.CmdletsInstalled}");

              if (instResult.ProductBuild < ConsoleConfiguration.MinSupportedBuild)
              {
                Parent.Details.Text =
                  $"{hostData.DnsName}: {string.Format(UpdateResources.UpdateNotSupported, instResult.ProductBuild.GetVersionDisplayName(), ConsoleConfiguration.MinSupportedBuild.GetVersionDisplayName())}";

                return OperationActionResult.Failure;
              }

              if (instResult.ServerInstalled)
              {
                Parent.Details.Text = string.Format(ConsoleResources.ServerInstalledMessage, instResult.ProductName, hostData.Host);

                return OperationActionResult.Failure;
              }

              if (!configuration.ProductType.Equals(instResult.ProductType))
              {
                Parent.Details.Text = string.Format(Resources.ProductTypeMismatchOnMessage, hostData.Host, configuration.ProductType);

                return OperationActionResult.Failure;
              }

              // DetectedBuild is set only after all three checks pass. Later steps use it to treat
              // this host as an update.
              hostData.DetectedBuild = instResult.ProductBuild;
            }
          }

          return OperationActionResult.Success;
        });

      SetMethod(
        $"{actionKey}^DiskSpace",
        (Parent) =>
        {
          if (configuration.ConsoleHosts.Any(c => !c.Succeeded)) { return OperationActionResult.Skipped; }

          foreach (var hostData in configuration.ConsoleHosts)
          {
            var action = new DiskFreeSpacePrerequisite
            {
              ComputerName = hostData.Host,
              Credential = hostData.Credential,
              FreeSpace = 500 * 1024 * 1024
            };

            var result = action.Execute();
            if (result.State != Common.Entity.ResultState.Success)
            {
              Parent.Details.Text = string.Format(Resources.NotEnoughSpaceOnMessage, "500 MB", hostData.Host);

              return OperationActionResult.Failure;
            }
          }

          return OperationActionResult.Success;
        });

      SetMethod(
        $"{actionKey}^NetFx",
        (Parent) =>
        {
          if (configuration.ConsoleHosts.Any(c => !c.Succeeded)) { return OperationActionResult.Skipped; }

          foreach (var hostData in configuration.ConsoleHosts)
          {
            var actionPrerequisite = new NetFxPrerequisite
            {
              ComputerName = hostData.Host,
              Credential = hostData.Credential
            };

            var result = actionPrerequisite.Execute();
            // Fails both when the check itself did not succeed and when the installed release is
            // below the required one. The message shows the display version mapped to the required
            // release.
            if (result.State != Common.Entity.ResultState.Success || result.Release < Prerequisites.SsvNetFxRelease)
            {
              Parent.Details = string.Format(Resources.NetFrameworkVersionFailedOnMessage, Prerequisites.NetFxReleaseVersions[Prerequisites.SsvNetFxRelease], hostData.Host);

              return OperationActionResult.Failure;
            }
          }

          return OperationActionResult.Success;
        });

      SetMethod(
        $"{actionKey}^CloseConsole",
        (Parent) =>
        {
          if (configuration.ConsoleHosts.Any(c => !c.Succeeded)) { return OperationActionResult.Skipped; }

          // Only hosts with an existing install are checked for open user-interface processes.
          foreach (var hostData in configuration.ConsoleHosts.Where(h => h.DetectedBuild != null))
          {
            var actionProcess = new RunningProcessPrerequisite
            {
              ComputerName = hostData.Host,
              Credential = hostData.Credential,
              Process = new[] { string.Empty }
            };

            var processResult = actionProcess.Execute();
            // Intersects the running process names, ignoring case, with the known UI process
            // names. Aggregate joins them, e.g. ["a", "b"] gives "a, b". Aggregate would throw on
            // an empty array, which the Any check below prevents.
            var commonProcesses = processResult.ActualProcess.Intersect(UpdateConfiguration.UserInterfaceProcesses, StringComparer.OrdinalIgnoreCase).ToArray();
            if (commonProcesses.Any())
            {
              var processCollection = commonProcesses.Aggregate((c, b) => $"{c}, {b}");
              Parent.Details.Text = string.Format(UpdateResources.UpdateAppOpenedFailed, processCollection, hostData.Host);

              return OperationActionResult.Failure;
            }
          }

          return OperationActionResult.Success;
        });
    }

    public void ValidateInstaller(ConsoleConfiguration configuration)
    {
      ValidateInstaller("Installer", configuration);
    }

    public void ValidateInstaller(string actionKey, ConsoleConfiguration configuration)
    {
      SetMethod($"{actionKey}^InstallerValid",
        (Parent) =>
        {
          System.Version installerBuild;
          try
          {
            // Reads the installer's version and EULA path. The EULA path is stored on the
            // configuration for later steps.
            var productVersionAction = new ProductVersionInstallAction
            {
              Installer = configuration.InstallerPath,
              InstallPath =
                System.IO.Path.Combine(
                  Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                  "EvveVex",
                  "SANsymphony")
            };

            var result = productVersionAction.Execute();
            installerBuild = result.Version;
            Log.Write($"{configuration.InstallerPath}: {installerBuild}");

            configuration.EulaFilePath = result.EulaFilePath;
          }
          catch (Exception ex)
          {
            // Any exception while reading the installer is reported with its message and treated
            // as an unknown build.
            Parent.Details.Text = string.Format(Resources.UnknownBuildMessage, ex.Message);
            return OperationActionResult.Failure;
          }

          if (installerBuild < ConsoleConfiguration.MinInstallerBuild)
          {
            Parent.Details.Text = string.Format(Resources.NotSupportedBuild, ConsoleConfiguration.MinInstallerBuild.GetVersionDisplayName());
            return OperationActionResult.Failure;
          }

          // isRangeSupported needs every updated host to be older than the installer and allowed
          // to upgrade from its build. isUnknownBuild needs only the "older" part. With no
          // detected hosts, both are true and the check passes.
          var isRangeSupported = configuration.ConsoleHosts.Where(h => h.DetectedBuild != null)
            .All(h => h.DetectedBuild < installerBuild && installerBuild.IsUpgradeAllowed(h.DetectedBuild));
          var isUnknownBuild = configuration.ConsoleHosts.Where(h => h.DetectedBuild != null)
            .All(h => h.DetectedBuild < installerBuild);
          if (!isRangeSupported)
          {
            // Some host is at or above the installer's build. Otherwise every host is older, but
            // at least one is outside the allowed upgrade range, and the message gives the minimum
            // supported version.
            if (!isUnknownBuild)
            {
              Parent.Details.Text = string.Format(UpdateResources.UpdateInvalidBuild, installerBuild.GetVersionDisplayName());

              return OperationActionResult.Failure;
            }

            Parent.Details.Text = string.Format(UpdateResources.UpdateInvalidRange, installerBuild.GetMinimumSupportedVersion().GetVersionDisplayName());

            return OperationActionResult.Failure;
          }

          return OperationActionResult.Success;
        });
    }

    public void InstallConsole(ConsoleConfiguration configuration)
    {
      InstallConsole("Installer", configuration);
    }

    public void InstallConsole(string actionKey, ConsoleConfiguration configuration)
    {
      // Building the flow inside a step lets it use the host list as it stands when the step runs.
      // The new action nodes then need their methods bound right away, hence SetDynamicMethods.
      SetMethod(
        $"{actionKey}^GenerateExecutionFlow",
        (Parent) =>
        {
          GenerateExecutionFlow(configuration);
          SetDynamicMethods(configuration);

          return OperationActionResult.Success;
        });

      // Also binds methods to any ENTRYPOINT children that exist at registration time.
      SetDynamicMethods(configuration);
    }

    /// <summary>
    /// Rebuilds the install actions between StartTemplateChange and EndTemplateChange. The finally
    /// block always ends the change, even when First throws because no ENTRYPOINT node exists.
    /// </summary>
    public virtual void GenerateExecutionFlow(ConsoleConfiguration configuration)
    {
      var engine = (EngineBase)Parent.Engine;
      try
      {
        engine.StartTemplateChange();
        var actions = Actions.AllNodes.First(s => "ENTRYPOINT".Equals(s.Data.Tag));
        // Removes old host actions and their step mappings together, so no mapping points at a
        // removed node.
        actions.Children.Clear();
        StepActionMap.RemoveAll(t => t.Item2.Parent == actions);
        // The EULA step is removed and re-added only for non-pure updates, so repeated calls do
        // not stack EULA steps.
        var eulaStep = Steps.TryFindByNameKey("EULA");
        if (eulaStep != null) { Steps.Children.Remove(eulaStep); }

        var installerStep = Steps.FindByNameKey("Installer");
        NTree<Step> nextStep;
        // A pure update maps host actions to the Installer step. Otherwise they are mapped to a
        // new EULA step placed after it.
        if (configuration.PureUpdate)
        {
          nextStep = installerStep;
        }
        else
        {
          nextStep = Steps.AddChildAfter(
            installerStep,
            new Step
            {
              Name = "EULA",
              Title = Resources.EulaStepTitle,
              TriggersAction = true,
              Tag = "EULA"
            });
          nextStep.Name = "EULA";
        }

        // Inserting from the current count onward appends the new mappings in host order.
        var count = StepActionMap.Count;

        foreach (var hostData in configuration.ConsoleHosts)
        {
          // A new GUID gives each action a unique name. The tag holds the host's DnsName, which
          // SetDynamicMethods uses to find the host again.
          var key = Guid.NewGuid().ToString("N");

          var node = actions.AddChild(
            new InstallationAction
            {
              Name = key,
              Title = hostData.DnsName,
              NoRetry = true
            });
          node.Name = key;
          node.Data.Tag = hostData.DnsName;

          StepActionMap.Insert(
            count++,
            Tuple.Create(nextStep, node));
        }
      }
      finally
      {
        engine.EndTemplateChange();
      }
    }

    public virtual void SetDynamicMethods(ConsoleConfiguration configuration)
    {
      // Binds one method per ENTRYPOINT child, keyed by the child's name, so it must run after the
      // children are created.
      foreach (var actionNode in Actions.AllNodes.First(s => "ENTRYPOINT".Equals(s.Data.Tag)).Children)
      {
        SetMethod(
          actionNode.NameKey,
          (Parent) =>
          {
            // Matches the action's tag to a host, ignoring case. First throws if no host has that
            // DnsName.
            var hostData = configuration.ConsoleHosts.First(h => Parent.Tag.Equals(h.DnsName, StringComparison.OrdinalIgnoreCase));

            var action = new ExecutiveInstallAction
            {
              ComputerName = hostData.Host,
              Credential = hostData.Credential,
              Installer = configuration.InstallerPath,
              ProductType = configuration.ProductType,
              ConsoleOnly = true,
              CmdletsOnly = true,
              UpdateMode = hostData.DetectedBuild != null,
              TimeOut = int.MaxValue
            };

            try
            {
              // Only an exception marks the action failed. The installer's return code is written
              // to the log.
              var result = action.Execute();
              Log.Write($"Installer {action.Installer} exit code on {action.ComputerName} is {result.ReturnCode}");
            }
            catch (Exception ex)
            {
              Log.Write($"Installer {action.Installer} failed on {action.ComputerName}: {ex.Message}");

              Parent.Details = string.Format(Resources.SsvInstallerFailed, ex.Message, hostData.DnsName);

              return OperationActionResult.Failure;
            }

            return OperationActionResult.Success;
          });
      }
    }
  }
}
