using EvveVex.SmartDeployment.Actions.Installation;
using System.Collections.Generic;
using EvveVex.SmartDeployment.Actions.Vim;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Actions.VasaProvider;
using EvveVex.Integrations.Common.Core;

namespace EvveVex.SmartDeployment.Templates.VasaProvider
{
    /// <summary>
    /// Template for a VASA Provider node
    /// </summary>
    public class VasaProviderNodeTemplate : VasaProviderBaseTemplate<VasaProviderNodeConfiguration>
    {
        /// <inheritdoc />
        public override string[] Meta => ApplyFragments(new[] { Resources.VasaProviderNode });

        /// <inheritdoc />
        public override void SetMethods()
        {
            // The group order sets the run order: the licence terms are accepted before anything
            // is checked on the array, the installer runs next, and vCenter registration comes
            // last.
            SetAcceptEula("Eula");
            SetStorageArray("StorageArray");
            SetInstaller("Installer");
            SetVim("vCenter");
        }

        /// <inheritdoc />
        protected override void SetStorageArray(string actionKey)
        {
            SetConnection(actionKey + "^Connection");
            SetConnectionEnvironment(actionKey + "^ConnectionEnvironment");
            SetMirrorMapping(actionKey + "^MirrorMapping");
            // Detection runs last in the storage array group because it fills
            // ExistingNodeConnection, which every installer step after it reads.
            SetDetect(actionKey + "^Detect");
        }

        /// <summary>
        /// Action for detecting existing VASA Provider
        /// </summary>
        /// <param name="actionKey">Unique key to identify the action in the workflow definition file</param>
        protected virtual void SetDetect(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                // The target node is checked first. If the provider is already installed there,
                // the whole action is skipped and the group is never searched.
                var action = new ProductPrerequisite
                {
                    ComputerName = Configuration.NodeConnection.Host,
                    Credential = Configuration.NodeConnection.Credential,
                    MsiPackageUpgradeCode = Configuration.VasaProviderUpgradeCode
                };
                var result = action.Execute();
                if (result.State == ResultState.Success)
                {
                    parent.Details = string.Format(VasaProviderResources.VasaProviderIsAlreadyInstalledFormat, result.DetectedVersion, Configuration.NodeConnection.Host);
                    return OperationActionResult.Skipped;
                }
                // Hosts are tried in list order, and the first one reporting the product becomes
                // the source node. A failed check on one host moves on to the next and does not
                // stop the search.
                foreach (var hostName in Configuration.ServerGroupHostNames)
                {
                    action = new ProductPrerequisite
                    {
                        ComputerName = hostName,
                        Credential = Configuration.NodeConnection.Credential,
                        MsiPackageUpgradeCode = Configuration.VasaProviderUpgradeCode
                    };
                    result = action.Execute();
                    if (result.State != ResultState.Success)
                        continue;

                    // The connection object is created only when missing, so values restored from
                    // a saved configuration are overwritten here rather than replaced. The source
                    // node is reached with the target node's credential, so that account must work
                    // on both machines.
                    Configuration.ExistingNodeConnection ??= new Config.StorableConnectionData();
                    Configuration.ExistingNodeConnection.Host = hostName;
                    Configuration.ExistingNodeConnection.Credential = Configuration.NodeConnection.Credential;

                    return OperationActionResult.SuccessContinue;
                }
                // If no host in the group has the provider, including when the group list is
                // empty, the action is skipped with a message and ExistingNodeConnection stays as
                // it was.
                parent.Details = VasaProviderResources.VasaProviderNotInstalledFormat;
                return OperationActionResult.Skipped;
            });
        }

        /// <inheritdoc />
        protected override void SetInstaller(string actionKey)
        {
            // The steps up to SyncPossible only check or read and change nothing. The steps from
            // CreateUser onward change the machines, so new checks belong before CreateUser.
            SetValidateInstaller(actionKey + "^Validate");
            SetDcsVasaConnection(actionKey + "^Connection");
            SetDetectExistingVersion(actionKey + "^DetectVersion");
            SetValidateSystemVersion(actionKey + "^Windows");
            SetValidateNetVersion(actionKey + "^NetFx");
            SetValidateDiskSpace(actionKey + "^DiskSpace");
            SetValidateIsServiceRunning(actionKey + "^ServiceRunning");
            SetSyncPossible(actionKey + "^SyncPossible");
            SetCreateUser(actionKey + "^CreateUser");
            SetInstallVasaProvider(actionKey + "^Run");
            SetDcsVasaDependency(actionKey + "^DcsVasaDependency");
            SetSyncProviders(actionKey + "^Sync");
        }

        /// <summary>
        /// Action for setting VASA connection credentials
        /// </summary>
        /// <param name="actionKey">Unique key to identify the action in the workflow definition file</param>
        protected virtual void SetDcsVasaConnection(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                // The script runs on the existing node and is also given that node's name as a
                // parameter. A failure of any kind is reported as invalid credentials.
                var action = new PowerShellExecuteAction
                {
                    ComputerName = Configuration.ExistingNodeConnection.Host,
                    Credential = Configuration.ExistingNodeConnection.Credential,
                    ScriptName = "CredentialPrerequisiteAction.ps1",
                    Parameters = new Dictionary<string, string>
                    {
                        ["ComputerName"] = Configuration.ExistingNodeConnection.Host,
                        ["Username"] = Configuration.GetDcsVasaCredential().UserName,
                        ["Password"] = Configuration.GetDcsVasaCredential().Password
                    }
                };

                var result = action.Execute();
                if (result.State != ResultState.Success)
                {
                    parent.Details = string.Format(VasaProviderResources.CannotConnectToServer, Configuration.ExistingNodeConnection.Host, VasaProviderResources.UserInvalidCredentials);
                    return OperationActionResult.Skipped;
                }

                return OperationActionResult.SuccessContinue;
            });
        }

        /// <summary>
        /// Action for checking existing VASA installation version
        /// </summary>
        /// <param name="actionKey">Unique key to identify the action in the workflow definition file</param>
        protected virtual void SetDetectExistingVersion(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                var action = new ProductPrerequisite
                {
                    ComputerName = Configuration.ExistingNodeConnection.Host,
                    Credential = Configuration.ExistingNodeConnection.Credential,
                    MsiPackageUpgradeCode = Configuration.VasaProviderUpgradeCode
                };
                var result = action.Execute();
                if (result.State != ResultState.Success)
                    return OperationActionResult.Skipped;

                // Versions are compared only down to the build number, so two versions that differ
                // only after the build still count as a match. The message shows the target host,
                // but the version it reports was read from the existing node.
                if (RoundToBuild(result.DetectedVersion) != RoundToBuild(Configuration.InstallerVersion))
                {
                    parent.Details = string.Format(VasaProviderResources.AnotherVersionIsInstalledFormat, result.DetectedVersion, Configuration.NodeConnection.Host, Configuration.InstallerVersion);
                    return OperationActionResult.Skipped;
                }

                return OperationActionResult.SuccessContinue;
            });
        }

        /// <summary>
        /// Action for checking target machine system version
        /// </summary>
        /// <param name="actionKey">Unique key to identify the action in the workflow definition file</param>
        protected virtual void SetValidateSystemVersion(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                return ValidateSystemVersion(parent, Configuration.NodeConnection.Host, Configuration.NodeConnection.Credential);
            });
        }

        /// <summary>
        /// Action for checking target machine net version
        /// </summary>
        /// <param name="actionKey">Unique key to identify the action in the workflow definition file</param>
        protected virtual void SetValidateNetVersion(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                return ValidateNetVersion(parent, Configuration.NodeConnection.Host, Configuration.NodeConnection.Credential);
            });
        }

        /// <summary>
        /// Action for checking target mechine disk space
        /// </summary>
        /// <param name="actionKey">Unique key to identify the action in the workflow definition file</param>
        protected virtual void SetValidateDiskSpace(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                return ValidateDiskSpace(parent, Configuration.NodeConnection.Host, Configuration.NodeConnection.Credential);
            });
        }

        /// <summary>
        /// Action for checking if existing vasa provider is running
        /// </summary>
        /// <param name="actionKey">Unique key to identify the action in the workflow definition file</param>
        protected virtual void SetValidateIsServiceRunning(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                var action = new VasaProviderIsRunningPrerequisite
                {
                    ComputerName = Configuration.ExistingNodeConnection.Host,
                    Credential = Configuration.ExistingNodeConnection.Credential
                };
                var result = action.Execute();
                // The outcome comes straight from the running check on the existing node; no
                // details message is set here.
                return FromResultState(result.State);
            });
        }

        /// <summary>
        /// Action for checking if synchronization is possible
        /// </summary>
        /// <param name="actionKey">Unique key to identify the action in the workflow definition file</param>
        protected virtual void SetSyncPossible(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                // No credential is passed; only the host and the configured port are used for this
                // check.
                var action = new IsSyncPossiblePrerequisite
                    {
                        ComputerName = Configuration.ExistingNodeConnection.Host,
                        Port = Configuration.Port
                    };
                var result = action.Execute();
                return FromResultState(result.State);
            });
        }

        /// <summary>
        /// Action for creating local user on provider machine
        /// </summary>
        /// <param name="actionKey">Unique key to identify the action in the workflow definition file</param>
        protected virtual void SetCreateUser(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                // The account is created on every host in the server group, not only the target
                // node. A result from Execute is not checked, so one host failing does not stop
                // the loop or this step.
                foreach (var hostName in Configuration.ServerGroupHostNames)
                {
                    var action = new CreateLocalAdminUserInstallAction
                    {
                        ComputerName = hostName,
                        Credential = Configuration.NodeConnection.Credential,
                        UserName = Configuration.DcsVasaUsername,
                        Password = Configuration.DcsVasaPassword.ToSecureString(),
                        FullName = Configuration.DcsVasaUsername,
                        Comment = Configuration.DcsVasaUsernameComment
                    };
                    action.Execute();
                }
                return OperationActionResult.SuccessContinue;
            });
        }

        /// <summary>
        /// Action for installing VASA Provider
        /// </summary>
        /// <param name="actionKey">Unique key to identify the action in the workflow definition file</param>
        protected virtual void SetInstallVasaProvider(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                // The same password is given to the installer here and used again for the vCenter
                // registration, so both sides share one credential.
                var action = new VasaProviderInstallAction
                {
                    ComputerName = Configuration.NodeConnection.Host,
                    Credential = Configuration.NodeConnection.Credential,
                    Installer = Configuration.InstallerPath,
                    DcsVasaPassword = Configuration.DcsVasaPassword,
                    Port = Configuration.Port
                };
                var result = action.Execute();
                return FromResultState(result.State);
            });
        }

        /// <summary>
        /// Action for setting VASA dependency as dcsx service
        /// </summary>
        /// <param name="actionKey">Unique key to identify the action in the workflow definition file</param>
        protected virtual void SetDcsVasaDependency(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                var action = new AddServiceDependencyInstallAction
                {
                    ComputerName = Configuration.NodeConnection.Host,
                    Credential = Configuration.NodeConnection.Credential,
                    ServiceName = VASA_SERVICE_NAME,
                    Dependency = DCSX_SERVICE_NAME
                };
                // The result is ignored, so this step always continues even if the dependency was
                // not added.
                action.Execute();
                return OperationActionResult.SuccessContinue;
            });
        }

        /// <summary>
        /// Action for synchronizing providers.
        /// </summary>
        /// <param name="actionKey">Unique key to identify the action in the workflow definition file</param>
        protected virtual void SetSyncProviders(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                // Sync runs after install and after the dependency step, so the new node already
                // has the provider when it syncs from the existing host on the shared port.
                var action = new SyncVasaProviderInstallAction
                {
                    ExistingVasaProviderHost = Configuration.ExistingNodeConnection.Host,
                    VasaProviderHost = Configuration.NodeConnection.Host,
                    Port = Configuration.Port
                };

                var result = action.Execute();
                return FromResultState(result.State);
            });
        }

        //==========================================  VIM  ============================================

        /// <inheritdoc />
        protected override void SetVim(string actionKey)
        {
            SetConnectVim(actionKey + "^Connection");
            SetValidateVimVersion(actionKey + "^Version");
            SetValidateVimUserRole(actionKey + "^UserRole");
            SetRegisterVimStorageProvider(actionKey + "^Register");
        }

        /// <summary>
        /// Action for registering VASA Provider on VMware vCenter
        /// </summary>
        /// <param name="actionKey">Unique key to identify the action in the workflow definition file</param>
        protected virtual void SetRegisterVimStorageProvider(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                // vCenter is given the new node's host and port and the local account created
                // earlier, so that account must exist on the node before registration runs.
                var action = new VimRegisterVasaProviderAction
                {
                    ComputerName = Configuration.VimConnection.Host,
                    Credential = Configuration.VimConnection.Credential,
                    VasaProviderHost = Configuration.NodeConnection.Host,
                    VasaProviderPort = Configuration.Port,
                    UserName = Configuration.DcsVasaUsername,
                    Password = Configuration.DcsVasaPassword
                };
                var result = action.Execute();
                return FromResultState(result.State);
            });
        }
    }
}
