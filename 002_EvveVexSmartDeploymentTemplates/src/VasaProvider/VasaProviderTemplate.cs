/*
 * Builds and drives a deployment workflow that installs a provider on each server group host and
 * registers it with the storage array and the Vim connection. SetMethods binds handlers to action
 * keys composed as "parent^child". The StorageArray checks run first. Their Build step then copies
 * fragment metadata into one container per host under the PROVIDERS and VIMPROVIDERS nodes and
 * binds per-host handlers to the new actions. Those handlers find their host from the action tree.
 * ProviderActiveHost, set to the first host during Build, is the source for syncing the other
 * hosts and the target for adding the user and registering the array.
 */
using EvveVex.Integrations.Common.Core;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Actions.Vim;
using EvveVex.SmartDeployment.Actions.VasaProvider;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Workflow;
using EvveVex.SmartDeployment.Templates.Helpers;
using System;
using System.Linq;
using Action = EvveVex.SmartDeployment.Engine.Model.Action;

namespace EvveVex.SmartDeployment.Templates.VasaProvider
{
    /// <summary>
    /// Handlers bound here read from the shared Configuration and write failure text to
    /// parent.Details; each one returns an OperationActionResult that tells the workflow to
    /// continue or stop with an error.
    /// </summary>
    public class VasaProviderTemplate : VasaProviderBaseTemplate<VasaProviderConfiguration>
    {
        /// <summary>
        /// Tag of the node that receives one container per host built from
        /// Resources.VasaProvider_fragment.
        /// </summary>
        protected const string ProvidersTag = "PROVIDERS";
        /// <summary>
        /// Tag of the node that receives one container per host built from
        /// Resources.VasaProvider_VIM_fragment.
        /// </summary>
        protected const string VimProvidersTag = "VIMPROVIDERS";

        /// <summary>
        /// Shown as the details link when registration with the Vim connection throws.
        /// </summary>
        protected const string vasaRegistrationHelpPage =
            "https://docs.storage-vendor.example/VASA-WebHelp/VASA/RN/Troubleshooting_VP_Registration.htm";

        public override string[] Meta =>
            ApplyFragments(Resources.VasaProvider);

        public override void SetMethods()
        {
            // set accept eula method on Eula
            SetAcceptEula("Eula");

            // set storage array methods on StorageArray
            SetStorageArray("StorageArray");

            // set installer methods on Installer
            SetInstaller("Installer");

            // set vim methods on vCenter
            SetVim("vCenter");
        }

        /// <summary>
        /// Each check is bound under the StorageArray key, for example "StorageArray^Access". The
        /// keys must match the action names in the template metadata.
        /// </summary>
        protected override void SetStorageArray(string actionKey)
        {
            SetAccess($"{actionKey}^Access");
            SetDcsServiceStarted($"{actionKey}^DcsServiceStarted");
            SetConnection($"{actionKey}^Connection");
            SetConnectionEnvironment($"{actionKey}^ConnectionEnvironment");
            SetMirrorMapping($"{actionKey}^MirrorMapping");
            SetDetect($"{actionKey}^Detect");
            SetProduct($"{actionKey}^Product");
            SetVersion($"{actionKey}^Version");
            SetBuild($"{actionKey}^Build");
        }


        /// <summary>
        /// Checks that the node host can be reached with the node credential before any other
        /// StorageArray check touches it.
        /// </summary>
        protected virtual void SetAccess(string actionKey)
            => SetMethod(
                actionKey,
                (parent, e) =>
                {
                    var result = new ConnectionPrerequisite { ComputerName = Configuration.NodeConnection.Host, Credential = Configuration.NodeConnection.Credential }.Execute();
                    // On any state other than Passed, the host and the prerequisite's fail reason
                    // go into the details and the workflow stops.
                    if (result.State != ResultState.Passed)
                    {
                        // Failing fuction
                        parent.Details =string.Format(VasaProviderResources.CannotConnectToServer, Configuration.NodeConnection.Host, result.FailReason); 
                        return OperationActionResult.Error;
                    }
                    return OperationActionResult.Continue;
                });


        protected virtual void SetDcsServiceStarted(string actionKey)
            => SetMethod(
                actionKey,
                (parent, e) =>
                    ValidateServiceStarted(
                        parent,
                        Configuration.NodeConnection.Host,
                        Configuration.NodeConnection.Credential,
                        DCSX_SERVICE_NAME));


        /// <summary>
        /// Fails if the provider is already installed on any server group host. Detection uses the
        /// MSI upgrade code, so any installed version counts.
        /// </summary>
        protected virtual void SetDetect(string actionKey)
            => SetMethod(
                actionKey,
                (parent, e) =>
                {
                    // Hosts are checked in list order and the loop stops at the first hit. With
                    // hosts ["h1", "h2"] and the product found on h1, h2 is never queried. An
                    // empty host list passes.
                    foreach (var hostName in Configuration.ServerGroupHostNames)
                    {
                        var productValidation = new ProductPrerequisite
                        {
                            ComputerName = hostName,
                            Credential = Configuration.NodeConnection.Credential,
                            MsiPackageUpgradeCode = Configuration.VasaProviderUpgradeCode
                        };

                        var detection = productValidation.Execute();

                        // Passed here means the product was found, which is the error case for a
                        // fresh install.
                        if (detection.State.Equals(ResultState.Passed))
                        {
                            parent.Details = string.Format(VasaProviderResources.VasaProviderIsAlreadyInstalledFormat, detection.DetectedVersion, hostName);
                            return OperationActionResult.Error;
                        }
                    }

                    return OperationActionResult.Continue;
                });


        /// <summary>
        /// Requires the array on the node host to have one of the listed product types.
        /// </summary>
        protected virtual void SetProduct(string actionKey)
           => SetMethod(
                actionKey,
                (parent, e) =>
                {
                    var productValidation = new ExecutiveProductPrerequisite
                    {
                        ComputerName = Configuration.NodeConnection.Host,
                        Credential = Configuration.NodeConnection.Credential,
                        ProductTypes = new[] { "Standard", "VSAN" }
                    };

                    var validation = productValidation.Execute();

                    if (validation.State != ResultState.Passed)
                    {
                        // The accepted types are joined with commas, here "Standard,VSAN", for the
                        // failure message.
                        parent.Details.Text = string.Format(
                            Resources.ProductTypeFailedMessage,
                            string.Join(
                                ",",
                                productValidation.ProductTypes) ?? "");

                        return OperationActionResult.Error;
                    }

                    return OperationActionResult.Continue;
                });


        /// <summary>
        /// Compares the version read from the node host against the configured minimum. A version
        /// below RequiredStorageArrayVersion stops the workflow.
        /// </summary>
        protected virtual void SetVersion(string actionKey)
            => SetMethod(
                actionKey,
                (parent, e) =>
                {
                    var result = SSVHelper.GetVersion(Configuration.NodeConnection.Host,
                        Configuration.NodeConnection.Credential);
                    if (result < Configuration.RequiredStorageArrayVersion)
                    {
                        parent.Details.Text = string.Format(
                            Resources.MinBuildFailedMessage,
                            Configuration.NodeConnection.Host,
                            Configuration.RequiredStorageArrayVersion);

                        return OperationActionResult.Error;
                    }

                    return OperationActionResult.Continue;
                });

        /// <summary>
        /// Runs as the last StorageArray step. It creates the per-host actions that the Installer
        /// and vCenter steps depend on.
        /// </summary>
        protected virtual void SetBuild(string actionKey)
            => SetMethod(
                actionKey,
                (parent, e) =>
                {
                    // The per-host nodes must exist before the next two calls, because those calls
                    // bind handlers by walking the children of the tagged nodes.
                    BuildWorkflow();

                    SetProvidersMethods();

                    SetVimProvidersMethods();

                    return OperationActionResult.Continue;
                });


        /// <summary>
        /// Expands both tagged nodes into per-host containers and fixes the active provider host,
        /// all inside a single template change.
        /// </summary>
        protected virtual void BuildWorkflow()
        {
            // This is a direct cast, so it throws InvalidCastException if Engine is not an
            // EngineBase.
            var engine = (EngineBase)Engine;

            try
            {
                engine.StartTemplateChange();
                BuildProvidersWorkflow(ProvidersTag, Resources.VasaProvider_fragment);
                BuildProvidersWorkflow(VimProvidersTag, Resources.VasaProvider_VIM_fragment);

                // The first server group host becomes the provider that the others sync from and
                // that the user and the array registration target. First throws if the host list
                // is empty.
                Configuration.ProviderActiveHost = Configuration.ServerGroupHostNames.First();
            }
            finally
            {
                // Runs in finally, so the template change is closed even when a lookup above
                // throws.
                engine.EndTemplateChange();
            }
        }

        /// <summary>
        /// Adds one ContainerAction per host under the node tagged with tag, then inserts the
        /// fragment's actions into each container. With hosts ["h1", "h2"], the node gains children
        /// h1 and h2, each holding its own copy of meta.
        /// </summary>
        private void BuildProvidersWorkflow(string tag, string meta)
        {
            // First throws if no node carries the tag, so the template metadata must define it.
            var root = Actions.AllNodes
                .First(s => tag.Equals(s.Data.Tag));

            ClearDynamicData(root);

            // find the step this action is inside
            var map = StepActionMap.First(t => t.Item2 == root);

            // Dynamically build controller actions
            foreach (var hostName in Configuration.ServerGroupHostNames)
            {

                var header = root.AddChild(
                    new ContainerAction
                    {
                        Name = hostName,
                        Title = hostName
                    });

                header.Name = hostName;
                // The host name is stored as both Name and Data.Tag. GetActionProviderHost later
                // resolves a per-host action back to this host.
                header.Data.Tag = hostName;

                InsertMeta(map, header, meta);

                // Sets AltTitle on every node under the container after insertion, so each copied
                // action shows which host it belongs to.
                header.AllNodes.ToList().ForEach(
                    action => action.Data.AltTitle = hostName);
            }
        }
        /// <summary>
        /// Resolves the host that a per-host action belongs to. It returns the matching entry from
        /// ServerGroupHostNames, using its original casing. First throws if no entry matches.
        /// </summary>
        protected virtual string GetActionProviderHost(OperationAction parent, string tag)
        {
            var hostName = GetActionObjectId(parent, tag);

            // The match ignores case, so "HOST1" from the action tree resolves to "host1" in the
            // configuration.
            var host = Configuration.ServerGroupHostNames.First(
                t => t.Equals(hostName, StringComparison.OrdinalIgnoreCase));

            return host;
        }

        /// <summary>
        /// Each child of the PROVIDERS node is one host container made by BuildProvidersWorkflow,
        /// so this binds one set of install handlers per host.
        /// </summary>
        protected virtual void SetProvidersMethods()
        {
            // Find the meta operation
            var meta = Actions.AllNodes
                .First(s => ProvidersTag.Equals(s.Data.Tag));

            foreach (var action in meta.Children)
            {
                SetProviderMethods(action);
            }
        }

        /// <summary>
        /// Same as SetProvidersMethods, but for the host containers under the VIMPROVIDERS node.
        /// </summary>
        protected virtual void SetVimProvidersMethods()
        {
            // Find the meta operation
            var meta = Actions.AllNodes
                .First(s => VimProvidersTag.Equals(s.Data.Tag));

            foreach (var action in meta.Children)
            {
                SetVimProviderMethods(action);
            }
        }

        /// <summary>
        /// These Installer steps use ProviderActiveHost, which is set during the StorageArray Build
        /// step.
        /// </summary>
        protected override void SetInstaller(string actionKey)
        {
            SetValidateInstaller($"{actionKey}^Validate");
            SetAddUser($"{actionKey}^AddUser");
            SetRegisterStorageArray($"{actionKey}^Register");
        }

        /// <summary>
        /// Keys are formed from the container's NameKey, so every host container gets its own copy
        /// of each handler.
        /// </summary>
        protected virtual void SetProviderMethods(NTree<Action> action)
        {
            var actionKey = action.NameKey;

            SetValidateSystemVersion($"{actionKey}^Windows");
            SetValidateNetVersion($"{actionKey}^NetFx");
            SetValidateDiskSpace($"{actionKey}^DiskSpace");
            SetCreateUser($"{actionKey}^CreateUser");
            SetInstallVasaProvider($"{actionKey}^Run");
            SetDcsVasaDependency($"{actionKey}^DcsVasaDependency");
            SetSyncProviders($"{actionKey}^Sync");
        }

        /// <summary>
        /// This and the two validators below run against the host of the container that holds the
        /// action, using the node credential.
        /// </summary>
        protected virtual void SetValidateSystemVersion(string actionKey)
            => SetMethod(
                actionKey,
                (parent, e) =>
                {
                    var actionHost = GetActionProviderHost(parent, ProvidersTag);

                    return ValidateSystemVersion(
                        parent,
                        actionHost,
                        Configuration.NodeConnection.Credential);
                });

        protected virtual void SetValidateNetVersion(string actionKey)
            => SetMethod(
                actionKey,
                (parent, e) =>
                {
                    var actionHost = GetActionProviderHost(parent, ProvidersTag);

                    return ValidateNetVersion(
                        parent,
                        actionHost,
                        Configuration.NodeConnection.Credential);
                });

        protected virtual void SetValidateDiskSpace(string actionKey)
            => SetMethod(
                actionKey,
                (parent, e) =>
                {
                    var actionHost = GetActionProviderHost(parent, ProvidersTag);

                    return ValidateDiskSpace(
                        parent,
                        actionHost,
                        Configuration.NodeConnection.Credential);
                });

        /// <summary>
        /// Creates the local user that the provider runs under on this host. It returns Continue
        /// after Execute and does not inspect a result.
        /// </summary>
        protected virtual void SetCreateUser(string actionKey)
            => SetMethod(
                actionKey,
                (parent, e) =>
                {
                    var actionHost = GetActionProviderHost(parent, ProvidersTag);

                    var op = new CreateLocalAdminUserInstallAction
                    {
                        ComputerName = actionHost,
                        Credential = Configuration.NodeConnection.Credential,
                        UserName = Configuration.DcsVasaUsername,
                        Password = Configuration.DcsVasaPassword.ToSecureString(),
                        FullName = Configuration.DcsVasaUsername,
                        Comment = Configuration.DcsVasaUsernameComment
                    };

                    op.Execute();
                    // Set after the user is created, presumably so the password cannot be changed
                    // once it is in use.
                    Configuration.IsDcsVasaPasswordLocked = true;

                    return OperationActionResult.Continue;
                });

        /// <summary>
        /// Installs the provider on this host with the configured installer, password and port.
        /// Only a Passed result continues; any other state stops with an error.
        /// </summary>
        protected virtual void SetInstallVasaProvider(string actionKey)
           => SetMethod(
                actionKey,
                (parent, e) =>
                {
                    var actionHost = GetActionProviderHost(parent, ProvidersTag);

                    var op = new VasaProviderInstallAction
                    {
                        ComputerName = actionHost,
                        Credential = Configuration.NodeConnection.Credential,
                        Installer = Configuration.InstallerPath,
                        DcsVasaPassword = Configuration.DcsVasaPassword,
                        Port = Configuration.Port
                    };

                    var result = op.Execute();
                    if (result.State != ResultState.Passed)
                    {
                        return OperationActionResult.Error;
                    }

                    // Set only after a successful install.
                    Configuration.IsInstallerLocked = true;

                    return OperationActionResult.Continue;
                });

        /// <summary>
        /// Makes the provider service depend on the DCSX service on this host.
        /// </summary>
        protected virtual void SetDcsVasaDependency(string actionKey)
            => SetMethod(
                actionKey,
                (parent, e) =>
                {
                    var actionHost = GetActionProviderHost(parent, ProvidersTag);

                    var op = new AddServiceDependencyInstallAction
                    {
                        ComputerName = actionHost,
                        Credential = Configuration.NodeConnection.Credential,
                        ServiceName = VASA_SERVICE_NAME,
                        Dependency = DCSX_SERVICE_NAME
                    };
                    op.Execute();

                    return OperationActionResult.Continue;
                });

        /// <summary>
        /// Copies provider state from the active host to every other host. The active host itself
        /// has nothing to sync.
        /// </summary>
        protected virtual void SetSyncProviders(string actionKey)
            => SetMethod(
                actionKey,
                (parent, e) =>
                {
                    var actionHost = GetActionProviderHost(parent, ProvidersTag);

                    // With hosts ["h1", "h2"], ProviderActiveHost is "h1". The action for h1
                    // returns here, and the action for h2 syncs from h1. The comparison ignores
                    // case, matching GetActionProviderHost.
                    if (string.Equals(Configuration.ProviderActiveHost, actionHost, StringComparison.OrdinalIgnoreCase))
                    {
                        // First provider host
                        return OperationActionResult.Continue;
                    }

                    var syncVasaProviderInstallResult = new SyncVasaProviderInstallAction
                    {
                        ExistingVasaProviderHost = Configuration.ProviderActiveHost,
                        VasaProviderHost = actionHost,
                        Port = Configuration.Port
                    };
                    var result = syncVasaProviderInstallResult.Execute();

                    return FromResultState(result.State);
                });


        /// <summary>
        /// Gives the provider user the VVol managers role, and no owner or reader role, on the
        /// active provider host. It returns Continue after Execute.
        /// </summary>
        protected virtual void SetAddUser(string actionKey)
          => SetMethod(
                actionKey,
                (parent, e) =>
                {
                    // The credential comes from the configured provider user name and password,
                    // the same values used when the local user was created.
                    var newUserCredential = Configuration.GetDcsVasaCredential();

                    // Add user to last created site host
                    var action = new UserInstallAction
                    {
                        ComputerName = Configuration.ProviderActiveHost,
                        Credential = Configuration.NodeConnection.Credential,
                        NewUserCredential = newUserCredential,
                        IsOnwerRole = false,
                        IsReaderRole = false,
                        IsVVolManagersRole = true
                    };
                    action.Execute();

                    return OperationActionResult.Continue;
                });


        protected virtual void SetRegisterStorageArray(string actionKey)
          => SetMethod(
                actionKey,
                (parent, e) =>
                {
                    // The array is registered using the node connection host as the array host and
                    // the active provider host as the provider host.
                    var registerArray = new RegisterStorageArrayInstallAction
                    {
                        StorageArrayHost = Configuration.NodeConnection.Host,
                        VasaProviderHost = Configuration.ProviderActiveHost,
                        Port = Configuration.Port
                    };
                    var result = registerArray.Execute();

                    return FromResultState(result.State);
                });


        /// <summary>
        /// Each check is bound under the vCenter key, for example "vCenter^Connection".
        /// </summary>
        protected override void SetVim(string actionKey)
        {
            SetConnectVim($"{actionKey}^Connection");
            SetValidateVimVersion($"{actionKey}^Version");
            SetValidateVimUserRole($"{actionKey}^UserRole");
        }

        /// <summary>
        /// Binds one registration handler per container under the VIMPROVIDERS node, so each host
        /// is registered separately.
        /// </summary>
        protected virtual void SetVimProviderMethods(NTree<Action> action)
        {
            var actionKey = action.NameKey;

            SetRegisterVimStorageProvider($"{actionKey}^Register");
        }

        /// <summary>
        /// Registers this host's provider with the Vim connection, using the provider user and the
        /// configured port.
        /// </summary>
        protected virtual void SetRegisterVimStorageProvider(string actionKey)
           => SetMethod(
                actionKey,
                (parent, e) =>
                {
                    var actionHost = GetActionProviderHost(parent, VimProvidersTag);

                    var op = new VimRegisterVasaProviderAction
                    {
                        ComputerName = Configuration.VimConnection.Host,
                        Credential = Configuration.VimConnection.Credential,
                        VasaProviderHost = actionHost,
                        VasaProviderPort = Configuration.Port,
                        UserName = Configuration.DcsVasaUsername,
                        Password = Configuration.DcsVasaPassword
                    };

                    // Declared outside the try so it can be read after the catch, which itself
                    // returns early.
                    VimRegisterVasaProviderActionResult result = null;
                    try
                    {
                        result = op.Execute();
                    }
                    catch (Exception ex)
                    {
                        // An exception becomes a failed result. Its message, plus the registration
                        // help link, is shown in place of the usual details.
                        parent.Details = new ActionDetails()
                        {
                            Text = ex.Message,
                            Link = vasaRegistrationHelpPage,
                            Type = ActionDetailsType.Style
                        };
                        return FromResultState(ResultState.Failed);
                    }

                    // Without an exception, the action's own result state decides how the workflow
                    // continues.
                    return FromResultState(result.State);
                });

    }
}
