/*
 * Replaces the update flow's actions with ones that sleep 100 milliseconds and mostly return
 * Success, and seeds Configuration with fixed node lists and an installer version. The
 * detect-existing-version action sets NeedUpdate to true on the object GetActionProvider returns
 * for parent. The disk-space, update, unregister and register actions read that flag and return
 * Skipped when it is false. Within this class only the detect-existing-version action sets the
 * flag, so what those four return depends on it having run for the same parent.
 */
using EvveVex.SmartDeployment.Templates.VasaProvider;
using System.Threading;
using EvveVex.SmartDeployment.Engine.Model;
using System;

namespace EvveVex.SmartDeployment.Templates.Test
{
  public class VasaProviderUpdateTestTemplate : VasaProviderUpdateTemplate
  {
    /// <summary>
    /// Blocks the calling thread for 100 milliseconds.
    /// </summary>
    private void ActionDelay() => Thread.Sleep(100);

    protected override void SetConnectVim(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
        return OperationActionResult.Success;
      });

    protected override void SetValidateVimUserRole(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
        return OperationActionResult.Success;
      });

    protected override void SetVimDetect(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        // Four VIM-side nodes, with only the first marked active. The array is replaced wholesale
        // each time the action runs.
        Configuration.VimVasaNodes = new[]
        {
          new VasaServiceConfiguration { Id = "123", ActiveStatus = true, Host = "vasa-1" },
          new VasaServiceConfiguration { Id = "456", ActiveStatus = false, Host = "vasa-2" },
          new VasaServiceConfiguration { Id = "789", ActiveStatus = false, Host = "vasa-3" },
          new VasaServiceConfiguration { Id = "000", ActiveStatus = false, Host = "vasa-4" },
        };
        ActionDelay();
        return OperationActionResult.Success;
      });

    protected override void SetDetect(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        // Three nodes with the same ids and hosts as the first three VIM-side entries, so
        // "000"/"vasa-4" exists only on the VIM side.
        Configuration.VasaNodes = new[]
        {
          new VasaServiceConfiguration { Id = "123", ActiveStatus = true, Host = "vasa-1" },
          new VasaServiceConfiguration { Id = "456", ActiveStatus = false, Host = "vasa-2" },
          new VasaServiceConfiguration { Id = "789", ActiveStatus = false, Host = "vasa-3" },
        };
        ActionDelay();
        return OperationActionResult.Success;
      });

    protected override void SetConnectionEnvironment(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
        return OperationActionResult.Success;
      });

    protected override void SetValidateInstaller(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        // Fixed installer version 2.0.0, assigned before the delay.
        Configuration.InstallerVersion = new Version(2,0,0);
        ActionDelay();
        return OperationActionResult.Success;
      });

    protected override void SetDcsVasaConnection(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
        return OperationActionResult.Success;
      });

    protected override void SetDetectExistingVersion(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        GetActionProvider(parent).NeedUpdate = true;
        ActionDelay();
        return OperationActionResult.Success;
      });

    protected override void SetValidateDiskSpace(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        // A false flag skips before the delay, so a skipped action returns at once instead of
        // after 100 milliseconds.
        if (!GetActionProvider(parent).NeedUpdate) return OperationActionResult.Skipped;
        ActionDelay();
        return OperationActionResult.Success;
      });

    protected override void SetUpdateVasaProvider(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        if (!GetActionProvider(parent).NeedUpdate) return OperationActionResult.Skipped;
        ActionDelay();
        // The lock flag is set only when the update path is not skipped.
        Configuration.IsInstallerLocked = true;
        return OperationActionResult.Success;
      });

    protected override void SetDcsVasaDependency(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
        return OperationActionResult.Success;
      });

    protected override void SetUnregisterVimStorageProvider(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        if (!GetActionProvider(parent).NeedUpdate) return OperationActionResult.Skipped;
        ActionDelay();
        return OperationActionResult.Success;
      });

    protected override void SetRegisterVimStorageProvider(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        // Same skip check as the other three flag-gated actions.
        if (!GetActionProvider(parent).NeedUpdate) return OperationActionResult.Skipped;
        ActionDelay();
        return OperationActionResult.Success;
      });
  }
}
