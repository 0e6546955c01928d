/*
 * Updates the VASA provider on each storage node and re-registers it with vCenter (VIM). The VIM
 * detect step reads the providers registered in vCenter into Configuration.VimVasaNodes. The
 * storage detect step asks the node host for its node names, matches them to those providers by
 * host and stores the result in Configuration.VasaNodes. The Build step then rebuilds the subtree
 * under the action tagged PROVIDERS, with one container per node, and attaches per-node methods
 * that look up their node again by Id. Most per-node steps return Skipped unless version detection
 * has set NeedUpdate on that node.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvveVex.SmartDeployment;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Actions.Vim;
using EvveVex.SmartDeployment.Actions.VasaProvider;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Workflow;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Common;
using EvveVex.SmartDeployment.Common.Entity;
using Action = EvveVex.SmartDeployment.Engine.Model.Action;

namespace EvveVex.SmartDeployment.Templates.VasaProvider
{
    /// <summary>
    /// The VasaProviderUpdateConfiguration instance, reached through Configuration, is the only
    /// state the step lambdas share, so the order in which steps run decides which of its fields
    /// are filled.
    /// </summary>
    public class VasaProviderUpdateTemplate : VasaProviderBaseTemplate<VasaProviderUpdateConfiguration>
    {
        #region Constants

        /// <summary>Tag to apply to the VASA providers root container step</summary>
        private const string ProvidersTag = "PROVIDERS";

        #endregion

        #region Overrides of ActionTemplate

        /// <summary>
        /// The workflow definition comes from the VasaProviderUpdate resource after ApplyFragments
        /// processes it; the per-node fragment is inserted later by BuildWorkflow.
        /// </summary>
        public override string[] Meta
        {
            get { return ApplyFragments(new string[] { Resources.VasaProviderUpdate }); }
        }

        /// <summary>
        /// Each prefix is joined to "^" suffixes in the Set methods below, so the combined keys
        /// must match the action keys declared in the meta resource.
        /// </summary>
        public override void SetMethods()
        {
            SetVim("vCenter");
            SetStorageArray("StorageProvider");
            SetInstaller("Installer");
        }

        #endregion

        #region VASA Provider Setup

        /// <summary>
        /// This override replaces the base vCenter setup with three methods: connection, user role
        /// check and provider detection.
        /// </summary>
        protected override void SetVim(string actionKey)
        {
            SetConnectVim(actionKey + "^Connection");
            SetValidateVimUserRole(actionKey + "^UserRole");
            SetVimDetect(actionKey + "^Detect");
        }

        protected virtual void SetVimDetect(string actionKey)
        {
            // On success, the lambda records every provider registered in vCenter. SetDetect later
            // compares storage-side node names against this list.
            SetMethod(actionKey, (parent, e) =>
            {
                //Get the VASA provider nodes configured in VIM
                GetVimVasaProvidersInfoInstallAction action = new GetVimVasaProvidersInfoInstallAction()
                {
                    ComputerName = Configuration.VimConnection.Host,
                    Credential = Configuration.VimConnection.Credential
                };
                // The action connects to the vCenter host with the VIM credentials, not to a
                // storage node.
                GetVimVasaProvidersInfoInstallResult result = action.Execute();

                // VimVasaNodes is assigned only on OK; on any other state it keeps whatever it
                // held before, and the step result comes from FromResultState.
                if (result.State == ResultState.OK)
                {
                    // Only Id, ActiveStatus and Host are copied; these are the fields later
                    // matching and ordering rely on.
                    Configuration.VimVasaNodes = result.VasaProviders.Select(p => new VasaServiceConfiguration()
                    {
                        Id = p.ProviderId,
                        ActiveStatus = p.ActiveStatus,
                        Host = p.Host
                    }).ToArray();
                }

                return FromResultState(result.State);
            });
        }

        protected override void SetStorageArray(string actionKey)
        {
            SetDetect(actionKey + "^Detect");
            SetConnectionEnvironment(actionKey + "^ConnectionEnvironment");
            SetMirrorMapping(actionKey + "^MirrorMapping");
            SetBuild(actionKey + "^Build");
        }

        /// <summary>
        /// This step turns the node names reported by the storage host into
        /// Configuration.VasaNodes, refusing to continue if any node has no matching provider in
        /// vCenter.
        /// </summary>
        protected virtual void SetDetect(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                //Verify if configured VASA provider nodes are actually connected to VIM
                IsSyncPossiblePrerequisite prerequisite = new IsSyncPossiblePrerequisite()
                {
                    ComputerName = Configuration.NodeConnection.Host,
                    Port = Configuration.Port
                };

                // An empty errorMessage is the success signal tested by the final return, so every
                // failure path must set it.
                string errorMessage = string.Empty;

                try
                {
                    IsSyncPossibleResult result = prerequisite.Execute();

                    if (result.State == ResultState.OK)
                    {
                        //Check if VASA nodes exists in VIM
                        var nodes = result.NodeNames.Select(n => new VasaServiceConfiguration() { Host = n }).ToArray();
                        var nodesWithNoVimConfig = new List<string>();

                        foreach (var node in nodes)
                        {
                            // Hosts match case-insensitively, so "Node1" reported by the storage
                            // host matches a vCenter provider whose host is "node1". The first
                            // match wins if several share a host.
                            var vimNode = Configuration.VimVasaNodes.FirstOrDefault(n => string.Equals(n.Host, node.Host, StringComparison.OrdinalIgnoreCase));

                            //VASA node missing in VIM
                            if (vimNode == null)
                            {
                                // Missing nodes are collected rather than failing on the first, so
                                // one message can name all of them.
                                nodesWithNoVimConfig.Add(node.Host);
                            }
                            else
                            {
                                node.Id = vimNode.Id;
                                node.ActiveStatus = vimNode.ActiveStatus;
                            }
                        }

                        // For example, two unmatched hosts "a" and "b" produce one
                        // DeploymentException whose text includes "a, b".
                        if (nodesWithNoVimConfig.Any())
                        {
                            throw new DeploymentException(string.Format(VasaProviderResources.VasaProviderUpdateVimInvalid, string.Join(", ", nodesWithNoVimConfig)));
                        }

                        // VasaNodes is replaced only when every node matched, so later steps never
                        // see a node without a vCenter Id.
                        Configuration.VasaNodes = nodes;
                    }
                    else
                    {
                        // A plain Exception is thrown here, not a DeploymentException, so it lands
                        // in the general catch below and reports the servers-invalid message
                        // rather than CannotConnectToServer.
                        throw new Exception(string.Format(VasaProviderResources.CannotConnectToServer, Configuration.NodeConnection.Host));
                    }
                }
                catch (DeploymentException ex)
                {
                    // Only DeploymentException messages are shown as they are; they already
                    // describe which nodes are missing.
                    errorMessage = ex.Message;
                    parent.Details = errorMessage;
                }
                catch (Exception)
                {
                    // Any other failure is reported with the configured port and the name of the
                    // entry assembly's config file, e.g. "Tool.exe" gives "Tool.exe.config". The
                    // third format argument is an empty string.
                    errorMessage = string.Format(VasaProviderResources.VasaProviderUpdateServersInvalid,
                                                    Configuration.Port,
                                                    Path.GetFileName(System.Reflection.Assembly.GetEntryAssembly().Location) + ".config",
                                                    string.Empty);
                    parent.Details = errorMessage;
                }

                return string.IsNullOrEmpty(errorMessage) ? OperationActionResult.OK : OperationActionResult.Failed;
            });
        }

        /// <summary>
        /// Checks the node credentials against each node in VasaNodes in order and stops at the
        /// first node that cannot be reached, naming its host and the failure reason.
        /// </summary>
        protected override void SetConnectionEnvironment(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                foreach (VasaServiceConfiguration node in Configuration.VasaNodes)
                {
                    //Credentials
                    ConnectionPrerequisite connectionPre = new ConnectionPrerequisite()
                    {
                        ComputerName = node.Host,
                        Credential = Configuration.NodeConnection.Credential
                    };
                    ConnectionResult connectionPreResult = connectionPre.Execute();
                    if (connectionPreResult.State != ResultState.OK)
                    {
                        parent.Details = string.Format(VasaProviderResources.CannotConnectToServer, node.Host, connectionPreResult.FailReason);
                        return OperationActionResult.Failed;
                    }
                }

                return OperationActionResult.OK;
            });
        }

        protected virtual void SetBuild(string actionKey)
        {
            // BuildWorkflow must run before SetProvidersMethods, because the methods are attached
            // to the per-node containers that BuildWorkflow has just created.
            SetMethod(actionKey, (parent, e) =>
            {
                BuildWorkflow();
                SetProvidersMethods();

                return OperationActionResult.OK;
            });
        }

        protected virtual void BuildWorkflow()
        {
            // The cast to EngineBase is needed for the template change bracket. It throws if
            // Engine is another implementation.
            EngineBase engine = (EngineBase)Engine;

            try
            {
                // Tree edits happen between StartTemplateChange and EndTemplateChange; the finally
                // block ensures the end call runs even if a lookup below throws.
                engine.StartTemplateChange();

                //Find the providers root
                NTree<Action> providersRoot = Actions.AllNodes.First(s => ProvidersTag.Equals(s.Data.Tag));

                //Remove existing providers
                ClearDynamicData(providersRoot);

                //The pair is <Step, Actions Tree>
                var stepActionsPair = StepActionMap.First(t => t.Item2 == providersRoot);

                // Containers are added in ascending ActiveStatus order, which becomes the order of
                // the root's children and therefore of SetProvidersMethods.
                foreach (var vasaNode in Configuration.VasaNodes.OrderBy(n => n.ActiveStatus))
                {
                    //Create container
                    var containerAction = new ContainerAction()
                    {
                        Name = vasaNode.Id,
                        Title = vasaNode.Host
                    };
                    // Name and Tag are set to the node Id because GetActionProvider later recovers
                    // the Id from the tree and looks the node up by it.
                    var containerActionNode = providersRoot.AddChild(containerAction);
                    containerActionNode.Name = vasaNode.Id;
                    containerActionNode.Data.Tag = vasaNode.Id;

                    //Insert meta
                    InsertMeta(stepActionsPair, containerActionNode, Resources.VasaProviderUpdate_fragment);

                    //Adjust AltTitle
                    containerActionNode.AllNodes.ToList().ForEach(action => { action.Data.AltTitle = vasaNode.Host; });
                }
            }
            finally
            {
                engine.EndTemplateChange(null, null);
            }
        }

        /// <summary>
        /// Maps an executing per-node action back to its node: the Id is taken from the action tree
        /// using the PROVIDERS tag and matched exactly, case-sensitively; First throws if no node
        /// in VasaNodes has that Id.
        /// </summary>
        protected virtual VasaServiceConfiguration GetActionProvider(OperationAction parent)
        {
            string id = GetActionObjectId(parent, ProvidersTag);
            return Configuration.VasaNodes.First(t => t.Id.Equals(id));
        }

        protected virtual void SetProvidersMethods()
        {
            // This repeats the tag lookup from BuildWorkflow because it runs afterwards, on the
            // rebuilt tree.
            NTree<Action> root = Actions.AllNodes.First(s => ProvidersTag.Equals(s.Data.Tag));

            foreach (var child in root.Children)
            {
                // Only direct children, the per-node containers, are passed on; their own subtrees
                // are reached through key prefixes.
                SetProviderMethods(child);
            }
        }

        #endregion

        #region VASA Storage Array Setup

        /// <summary>
        /// This override replaces the base installer setup with two methods: installer validation
        /// and the DCS VASA credential check.
        /// </summary>
        protected override void SetInstaller(string actionKey)
        {
            SetValidateInstaller(actionKey + "^Validate");
            SetDcsVasaConnection(actionKey + "^Connection");
        }

        protected virtual void SetProviderMethods(NTree<Action> action)
        {
            // The container's NameKey prefixes every per-node key, which keeps the methods of
            // different nodes apart.
            string actionKey = action.NameKey;

            SetDetectExistingVersion(actionKey + "^DetectVersion");
            SetValidateSystemVersion(actionKey + "^Windows");
            SetValidateDiskSpace(actionKey + "^DiskSpace");
            SetValidateServiceStarted(actionKey + "^ServiceStarted");
            SetValidateDcsServiceStarted(actionKey + "^DcsServiceStarted");
            SetUpdateVasaProvider(actionKey + "^Run");
            SetAssignRoleWithReplication(actionKey + "^AssignRoleWithReplication");
            SetDcsVasaDependency(actionKey + "^DcsVasaDependency");
            SetUnregisterVimStorageProvider(actionKey + "^Unregister");
            SetRegisterVimStorageProvider(actionKey + "^Register");
        }

        /// <summary>Verifies the DCS VASA user credentials.</summary>
        protected virtual void SetDcsVasaConnection(string actionKey)
        {
            // The credential script runs once against the node connection host, not once per node.
            // Any non-OK result is reported as invalid credentials, whatever the actual cause.
            SetMethod(actionKey, (parent, e) =>
            {
                //Credentials
                PowerShellExecuteAction connectionAction = new PowerShellExecuteAction
                {
                    ComputerName = Configuration.NodeConnection.Host,
                    Credential = Configuration.NodeConnection.Credential,
                    ScriptName = "CredentialPrerequisiteAction.ps1",
                    Parameters = new Dictionary<string, string>()
                    {
                        {"ComputerName", Configuration.NodeConnection.Host },
                        {"Username", Configuration.GetDcsVasaCredential().UserName },
                        {"Password", Configuration.GetDcsVasaCredential().Password }
                    }
                };

                PowerShellExecuteResult result = connectionAction.Execute();

                if (result.State != ResultState.OK)
                {
                    parent.Details = string.Format(VasaProviderResources.CannotConnectToServer, Configuration.NodeConnection.Host,
                                                            VasaProviderResources.UserInvalidCredentials);
                    return OperationActionResult.Failed;
                }

                return OperationActionResult.OK;
            });
        }

        /// <summary>
        /// Processes the previous installed version of the VASA Provider.
        /// </summary>
        protected virtual void SetDetectExistingVersion(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                // This step is what sets NeedUpdate; the later per-node steps read it to decide
                // whether to skip.
                VasaServiceConfiguration node = GetActionProvider(parent);

                ProductPrerequisite verifyVersionPreRequisite = new ProductPrerequisite()
                {
                    ComputerName = node.Host,
                    Credential = Configuration.NodeConnection.Credential,
                    MsiPackageUpgradeCode = Configuration.VasaProviderUpgradeCode
                };

                ProductResult result = verifyVersionPreRequisite.Execute();

                if (result.State == ResultState.OK)
                {
                    //Allow update if detected version is older than new version
                    node.NeedUpdate = RoundToBuild(result.DetectedVersion) < RoundToBuild(Configuration.InstallerVersion);

                    if (!node.NeedUpdate)
                    {
                        parent.Details = string.Format(VasaProviderResources.VasaProviderUpgradeSkipped, result.DetectedVersion, Configuration.InstallerVersion, node.Host);
                    }
                }

                // If detection fails, NeedUpdate is left unchanged and the step's state decides
                // whether the workflow continues.
                return FromResultState(result.State);
            });
        }

        /// <summary>
        /// Verifies if the system version is supported by the VASA Provider.
        /// </summary>
        protected virtual void SetValidateSystemVersion(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                VasaServiceConfiguration node = GetActionProvider(parent);

                if (!node.NeedUpdate)
                {
                    return OperationActionResult.Skipped;
                }

                // The node host and node credentials are passed to the shared base validation.
                return ValidateSystemVersion(parent, node.Host, Configuration.NodeConnection.Credential);
            });
        }

        protected virtual void SetValidateDiskSpace(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                VasaServiceConfiguration node = GetActionProvider(parent);

                if (!node.NeedUpdate)
                {
                    return OperationActionResult.Skipped;
                }

                // Disk space is validated on the node itself, using the node credentials.
                return ValidateDiskSpace(parent, node.Host, Configuration.NodeConnection.Credential);
            });
        }

        /// <summary>
        /// Verifies the the DCS-X service is started.
        /// </summary>
        protected virtual void SetValidateDcsServiceStarted(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                VasaServiceConfiguration node = GetActionProvider(parent);

                if (!node.NeedUpdate)
                {
                    return OperationActionResult.Skipped;
                }

                // The service name constant comes from the base template.
                return ValidateServiceStarted(parent, node.Host, Configuration.NodeConnection.Credential, DCSX_SERVICE_NAME);
            });
        }

        /// <summary>
        /// Verifies the the VASA Provider service is started.
        /// </summary>
        protected virtual void SetValidateServiceStarted(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                VasaServiceConfiguration node = GetActionProvider(parent);

                if (!node.NeedUpdate)
                {
                    return OperationActionResult.Skipped;
                }

                return ValidateServiceStarted(parent, node.Host, Configuration.NodeConnection.Credential, VASA_SERVICE_NAME);
            });
        }

        /// <summary>
        /// Installs the VASA Provider msi package.
        /// </summary>
        protected virtual void SetUpdateVasaProvider(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                VasaServiceConfiguration node = GetActionProvider(parent);

                if (!node.NeedUpdate)
                {
                    return OperationActionResult.Skipped;
                }

                // IsUpdate makes the installer run as an update on the node, reusing the
                // configured port and DCS VASA password.
                VasaProviderInstallAction action = new VasaProviderInstallAction()
                {
                    ComputerName = node.Host,
                    Credential = Configuration.NodeConnection.Credential,
                    Installer = Configuration.InstallerPath,
                    DcsVasaPassword = Configuration.DcsVasaPassword,
                    IsUpdate = true,
                    Port = Configuration.Port
                };

                VasaProviderInstallResult result = action.Execute();

                if (result.State != ResultState.OK)
                {
                    // A failed install returns Failed without setting Details.
                    return OperationActionResult.Failed;
                }
                else
                {
                    //Mark the installer as locked after installation
                    Configuration.IsInstallerLocked = true;
                }

                return OperationActionResult.OK;
            });
        }

        protected virtual void SetAssignRoleWithReplication(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                // This step has no NeedUpdate check, so it runs for every node, including nodes
                // whose update was skipped.
                VasaServiceConfiguration node = GetActionProvider(parent);

                UserInstallAction action = new UserInstallAction()
                {
                    ComputerName = node.Host,
                    Credential = Configuration.NodeConnection.Credential,
                    NewUserCredential = Configuration.GetDcsVasaCredential(),
                    IsOnwerRole = false,
                    IsReaderRole = false,
                    IsVVolManagersRole = true
                };

                // The result of Execute is not inspected; the step returns OK whatever it reports.
                action.Execute();

                return OperationActionResult.OK;
            });
        }

        /// <summary>
        /// Adds a service dependency between the DCS-X service and the VASA Provider service.
        /// </summary>
        protected virtual void SetDcsVasaDependency(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                VasaServiceConfiguration node = GetActionProvider(parent);

                if (!node.NeedUpdate)
                {
                    return OperationActionResult.Skipped;
                }

                AddServiceDependencyInstallAction request = new AddServiceDependencyInstallAction()
                {
                    ComputerName = node.Host,
                    Credential = Configuration.NodeConnection.Credential,
                    ServiceName = VASA_SERVICE_NAME,
                    Dependency = DCSX_SERVICE_NAME,
                };

                // As with the role assignment, the step reports OK without checking the action's
                // result.
                request.Execute();

                return OperationActionResult.OK;
            });
        }

        protected virtual void SetUnregisterVimStorageProvider(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                VasaServiceConfiguration node = GetActionProvider(parent);

                if (!node.NeedUpdate)
                {
                    return OperationActionResult.Skipped;
                }

                // Unregistration targets vCenter and uses the provider Id copied from vCenter
                // during storage detection.
                VimUnregisterVasaProviderAction action = new VimUnregisterVasaProviderAction
                {
                    ComputerName = Configuration.VimConnection.Host,
                    Credential = Configuration.VimConnection.Credential,
                    ProviderId = node.Id
                };

                VimUnregisterVasaProviderActionResult result = action.Execute();

                return FromResultState(result.State);
            });
        }

        protected virtual void SetRegisterVimStorageProvider(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                VasaServiceConfiguration node = GetActionProvider(parent);

                if (!node.NeedUpdate)
                {
                    return OperationActionResult.Skipped;
                }

                // Registration targets vCenter with the node host, the configured port and the DCS
                // VASA account. The provider is registered again after the Unregister step has
                // removed the old entry.
                VimRegisterVasaProviderAction action = new VimRegisterVasaProviderAction()
                {
                    ComputerName = Configuration.VimConnection.Host,
                    Credential = Configuration.VimConnection.Credential,
                    VasaProviderHost = node.Host,
                    VasaProviderPort = Configuration.Port,
                    UserName = Configuration.DcsVasaUsername,
                    Password = Configuration.DcsVasaPassword,
                };

                VimRegisterVasaProviderActionResult result = action.Execute();

                return FromResultState(result.State);
            });
        }

        #endregion
    }
}
