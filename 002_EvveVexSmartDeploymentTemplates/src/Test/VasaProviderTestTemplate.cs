/*
 * Replaces each listed provider action with one that sleeps 100 milliseconds and returns
 * OperationActionResult.Success. A few actions also write fixed values into the shared
 * Configuration: the connection action fills ServerGroupHostNames, and the create-user and install
 * actions set lock flags. No action returns anything but Success, so the result of a run depends
 * only on which actions the base class binds and in what order.
 */
using EvveVex.SmartDeployment.Templates.VasaProvider;
using System.Threading;
using EvveVex.SmartDeployment.Engine.Model;

namespace EvveVex.SmartDeployment.Templates.Test
{
  public class VasaProviderTestTemplate : VasaProviderTemplate
  {
    /// <summary>
    /// Blocks the calling thread for 100 milliseconds. With nineteen overrides, running all of them
    /// back to back takes about 1.9 seconds.
    /// </summary>
    private void ActionDelay() => Thread.Sleep(100);

    protected override void SetConnection(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
        // Replaces the whole array rather than appending, so running this action twice still
        // leaves exactly three host names.
        Configuration.ServerGroupHostNames = new [] {"server1.domain.local","server2.domain.local","server3.domain.local"};
        return OperationActionResult.Success;
      });

    protected override void SetConnectionEnvironment(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
        return OperationActionResult.Success;
      });

    protected override void SetDetect(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
        return OperationActionResult.Success;
      });

    protected override void SetProduct(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
        return OperationActionResult.Success;
      });

    protected override void SetVersion(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
        return OperationActionResult.Success;
      });

    protected override void SetValidateInstaller(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
        return OperationActionResult.Success;
      });

    protected override void SetValidateSystemVersion(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
        return OperationActionResult.Success;
      });

    protected override void SetValidateNetVersion(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
        return OperationActionResult.Success;
      });

    protected override void SetValidateDiskSpace(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
        return OperationActionResult.Success;
      });

    protected override void SetCreateUser(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
        // Set after the delay and only on this path. The flag stays true afterward because no
        // action here resets it.
        Configuration.IsDcsVasaPasswordLocked = true;
        return OperationActionResult.Success;
      });

    protected override void SetInstallVasaProvider(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
        // Same pattern as the create-user action: IsInstallerLocked becomes true once this action
        // runs, and nothing in this class clears it.
        Configuration.IsInstallerLocked = true;
        return OperationActionResult.Success;
      });

    protected override void SetDcsVasaDependency(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
        return OperationActionResult.Success;
      });

    protected override void SetSyncProviders(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
        // Looks up the host recorded for this parent under ProvidersTag, then compares it with
        // ProviderActiveHost ignoring case, so "Server1" and "server1" count as equal. The action
        // returns Success either way.
        var _actionProviderHost = GetActionProviderHost(parent, ProvidersTag);
        var _reconfigurationNeeded =
          string.Equals(Configuration.ProviderActiveHost, _actionProviderHost, System.StringComparison.OrdinalIgnoreCase);
        return OperationActionResult.Success;
      });

    protected override void SetAddUser(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
        return OperationActionResult.Success;
      });

    protected override void SetRegisterStorageArray(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
        return OperationActionResult.Success;
      });

    protected override void SetConnectVim(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
        return OperationActionResult.Success;
      });

    protected override void SetValidateVimVersion(string actionKey) =>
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

    /// <summary>
    /// Final override. It ignores parent and e and succeeds after the delay.
    /// </summary>
    protected override void SetRegisterVimStorageProvider(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
        return OperationActionResult.Success;
      });
  }
}
