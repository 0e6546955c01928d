/*
 * Replaces each listed node action with one that sleeps 100 milliseconds on the calling thread and
 * returns OperationActionResult.Success, without reading or changing any configuration. Every
 * override has the same shape: the base class passes an action key, and SetMethod binds that key
 * to a lambda that takes parent and e, neither of which is used here. Unlike the other two
 * provider templates in this folder, no action in this class writes to Configuration or returns
 * Skipped, so the outcome of every action is fixed.
 */
using EvveVex.SmartDeployment.Templates.VasaProvider;
using System.Threading;
using EvveVex.SmartDeployment.Engine.Model;

namespace EvveVex.SmartDeployment.Templates.Test
{
  public class VasaProviderNodeTestTemplate : VasaProviderNodeTemplate
  {
    /// <summary>
    /// Blocks the current thread for 100 milliseconds. The class has nineteen overrides, so running
    /// them back to back takes about 1.9 seconds.
    /// </summary>
    private void ActionDelay() => Thread.Sleep(100);

    /// <summary>
    /// The lambda is only registered here. The delay and the result happen when the registered
    /// lambda is invoked, not when this override is called.
    /// </summary>
    protected override void SetConnection(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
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

    protected override void SetValidateInstaller(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
        return OperationActionResult.Success;
      });

    protected override void SetDcsVasaConnection(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
        return OperationActionResult.Success;
      });

    /// <summary>
    /// Reports success without looking at any installed version and sets no NeedUpdate flag, unlike
    /// the update template's version of this action.
    /// </summary>
    protected override void SetDetectExistingVersion(string actionKey) =>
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

    /// <summary>
    /// Disk space is not checked. The action succeeds after the delay whatever the machine's state.
    /// </summary>
    protected override void SetValidateDiskSpace(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
        return OperationActionResult.Success;
      });

    protected override void SetValidateIsServiceRunning(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
        return OperationActionResult.Success;
      });

    protected override void SetSyncPossible(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
        return OperationActionResult.Success;
      });

    protected override void SetCreateUser(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
        return OperationActionResult.Success;
      });

    protected override void SetInstallVasaProvider(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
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
    /// Last override. Like the rest, it ignores parent and e and always returns Success.
    /// </summary>
    protected override void SetRegisterVimStorageProvider(string actionKey) =>
      SetMethod(actionKey, (parent, e) =>
      {
        ActionDelay();
        return OperationActionResult.Success;
      });
  }
}
