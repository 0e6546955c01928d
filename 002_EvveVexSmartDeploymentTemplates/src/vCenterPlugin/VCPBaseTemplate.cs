/*
 * Checks the prerequisites for a vCenter plugin deployment, then expands the workflow with one
 * container per server group host. Each Set* method passes a delegate to SetMethod under an action
 * key, and subclasses supply SetInstaller and SetPluginMethods. The connection step stores the
 * server group's host names in Configuration. SetConnectionEnvironment and the build step read
 * those names later, so that step must run before them. The build step rebuilds the PLUGINS
 * subtree from MetaFragment and then gives each host container to SetPluginMethods. InstallVCP
 * records RebootRequired, which RebootIfRequired reads afterwards.
 */
using EvveVex.SmartDeployment.Actions;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Actions.vCenterPlugin;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Engine.Workflow;
using EvveVex.SmartDeployment.Templates;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using Action = EvveVex.SmartDeployment.Engine.Model.Action;

namespace EvveVex.SmartDeployment.Templates.vCenterPlugin
{
    public abstract class VCPBaseTemplate<T> : ActionTemplate<T> where T : VCPBaseConfiguration<T>, new()
    {
        /// <summary>
        /// Tag of the action node whose children are regenerated per host; BuildPluginsWorkflow and
        /// SetPluginsMethods find it with First, which throws if no node carries it.
        /// </summary>
        protected const string PluginsTag = "PLUGINS";
        /// <summary>
        /// Template fragment copied into every per-host container; BuildWorkflow reads it, so it
        /// must be set before the build action runs.
        /// </summary>
        protected string MetaFragment { get; set; }

        /// <summary>
        /// Called once for each host container under PLUGINS after the workflow is rebuilt, to bind
        /// the methods of that host's actions.
        /// </summary>
        protected abstract void SetPluginMethods(NTree<Action> action);

        protected abstract void SetInstaller(string actionKey);

        protected virtual void SetAcceptEula(string actionKey)
        {
            SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
            {
                // The action fails with the EULA message in Details unless the configuration
                // records acceptance.
                if (!base.Configuration.EulaAccepted)
                {
                    parent.Details = Resources.EulaNotAcceptedMessage;
                    return OperationActionResult.Failed;
                }
                return OperationActionResult.Completed;
            });
        }

        protected virtual void SetAccess(string actionKey)
        {
            SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
            {
                // Opens a plain connection to the node host with the node credential; on failure
                // Details names the host and the reason.
                ConnectionResult connectionResult = new ConnectionPrerequisite
                {
                    ComputerName = base.Configuration.NodeConnection.Host,
                    Credential = base.Configuration.NodeConnection.Credential
                }.Execute();
                if (connectionResult.State != ResultState.Succeeded)
                {
                    parent.Details = string.Format(VCPResources.CannotConnectToServer, base.Configuration.NodeConnection.Host, connectionResult.FailReason);
                    return OperationActionResult.Failed;
                }
                return OperationActionResult.Completed;
            });
        }

        protected virtual void SetConnection(string actionKey)
        {
            SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
            {
                // The executive connection resolves the server group the node belongs to; on
                // failure the step returns Failed without setting Details.
                ExecutiveConnectionResult executiveConnectionResult = new ExecutiveConnectionPrerequisite
                {
                    ComputerName = base.Configuration.NodeConnection.Host,
                    Credential = base.Configuration.NodeConnection.Credential
                }.Execute();
                // ServerGroup is read only from a result that succeeded.
                if (executiveConnectionResult.State != ResultState.Succeeded)
                {
                    return OperationActionResult.Failed;
                }
                // These values feed SetConnectionEnvironment, BuildPluginsWorkflow and the
                // configuration summary.
                base.Configuration.ServerGroupAlias = executiveConnectionResult.ServerGroup.Alias;
                base.Configuration.ServerGroupHostNames = executiveConnectionResult.ServerGroup.HostNames;
                return OperationActionResult.Completed;
            });
        }

        protected virtual void SetConnectionEnvironment(string actionKey)
        {
            SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
            {
                // Checks every group host with the node's credential and stops at the first
                // failure. An empty list completes. A null list, as when the connection step has
                // not run, makes foreach throw.
                foreach (string text in base.Configuration.ServerGroupHostNames)
                {
                    ConnectionResult connectionResult = new ConnectionPrerequisite
                    {
                        ComputerName = text,
                        Credential = base.Configuration.NodeConnection.Credential
                    }.Execute();
                    if (connectionResult.State != ResultState.Succeeded)
                    {
                        parent.Details = string.Format(VCPResources.CannotConnectToServer, text, connectionResult.FailReason);
                        return OperationActionResult.Failed;
                    }
                }
                return OperationActionResult.Completed;
            });
        }

        protected virtual void SetVersion(string actionKey)
        {
            SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
            {
                // Fails when the node's version is below the required storage array version,
                // reporting the required version's display name.
                if (SSVHelper.GetVersion(base.Configuration.NodeConnection.Host, base.Configuration.NodeConnection.Credential) < base.Configuration.RequiredStorageArrayVersion)
                {
                    parent.Details.Text = string.Format(Resources.MinBuildFailedMessage, base.Configuration.NodeConnection.Host, SSVHelper.GetVersionDisplayName(base.Configuration.RequiredStorageArrayVersion));
                    return OperationActionResult.Failed;
                }
                return OperationActionResult.Completed;
            });
        }

        protected virtual void SetBuild(string actionKey)
        {
            SetMethod(actionKey, delegate
            {
                // The workflow must be rebuilt first, because SetPluginsMethods walks the host
                // containers it creates.
                BuildWorkflow();
                SetPluginsMethods();
                return OperationActionResult.Completed;
            });
        }

        protected virtual void BuildWorkflow()
        {
            EngineBase engineBase = (EngineBase)base.Engine;
            try
            {
                // EndTemplateChange runs in finally, so the engine leaves template-change mode
                // even if building throws.
                engineBase.StartTemplateChange();
                BuildPluginsWorkflow(PluginsTag, MetaFragment);
            }
            finally
            {
                engineBase.EndTemplateChange(null, null);
            }
        }

        protected virtual void BuildPluginsWorkflow(string tag, string meta)
        {
            NTree<Action> root = Actions.AllNodes.First((NTree<Action> s) => tag.Equals(s.Data.Tag));
            // Drops the containers and map entries from any earlier build, so running the build
            // step again does not duplicate hosts.
            ClearDynamicData(root);
            // Each new container is mapped to the same step as the root and inserted at the root
            // entry's current index. With hosts A and B and the root entry at index i, A goes in
            // at i, the root entry moves to i+1, and B goes in at i+1, giving A, B, root.
            Tuple<NTree<Step>, NTree<Action>> tuple = StepActionMap.First((Tuple<NTree<Step>, NTree<Action>> t) => t.Item2 == root);
            string[] serverGroupHostNames = base.Configuration.ServerGroupHostNames;
            foreach (string hostName in serverGroupHostNames)
            {
                NTree<Action> nTree = root.AddChild(new ContainerAction
                {
                    Name = hostName,
                    Title = hostName
                });
                nTree.Name = hostName;
                // The tag equals the host name, so GetActionObjectId with PLUGINS returns the host
                // for any action in this container.
                nTree.Data.Tag = hostName;
                InsertMeta(tuple, nTree, meta);
                // Runs after InsertMeta so that the actions created from the fragment also get the
                // host as AltTitle.
                nTree.AllNodes.ToList().ForEach(delegate (NTree<Action> action)
                {
                    action.Data.AltTitle = hostName;
                });
            }
        }

        protected virtual void SetPluginsMethods()
        {
            NTree<Action> nTree = Actions.AllNodes.First((NTree<Action> s) => PluginsTag.Equals(s.Data.Tag));
            foreach (NTree<Action> child in nTree.Children)
            {
                SetPluginMethods(child);
            }
        }

        protected virtual void SetValidateInstaller(string actionKey)
        {
            SetMethod(actionKey, delegate
            {
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(base.Configuration.InstallerPath);
                // new Version throws if ProductVersion cannot be parsed. The product name is
                // compared ignoring case, and a lower version or a different name fails the step.
                if (new Version(versionInfo.ProductVersion) < base.Configuration.RequiredVCPVersion || string.Compare(versionInfo.ProductName, VCPResources.VCPProductName, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    return OperationActionResult.Failed;
                }
                // Records the validated version, which the configuration summary reports.
                base.Configuration.InstallerVersion = Version.Parse(versionInfo.ProductVersion);
                return OperationActionResult.Completed;
            });
        }

        protected virtual OperationActionResult InstallVCP(OperationAction parent, string computerName, NetworkCredential credential)
        {
            VCPInstallResult vCPInstallResult = new VCPInstallAction
            {
                ComputerName = computerName,
                Credential = credential,
                Installer = base.Configuration.InstallerPath
            }.Execute();
            if (vCPInstallResult.State != ResultState.Succeeded)
            {
                return OperationActionResult.Failed;
            }
            // Kept for RebootIfRequired, which skips entirely when this is false.
            base.Configuration.RebootRequired = vCPInstallResult.RebootRequired;
            // Set only after a successful install.
            base.Configuration.IsInstallerLocked = true;
            return OperationActionResult.Completed;
        }

        protected virtual OperationActionResult SetNameVCPBase(OperationAction parent, string computerName, NetworkCredential credential)
        {
            // Each call gets a new GUID in the log path, so repeated runs write separate logs.
            string text = @"c:\windows\temp\vdw-ivplug-";
            string logPath = text + Guid.NewGuid().ToString();
            VCPSetNameResult vCPSetNameResult = new VCPSetNameAction
            {
                ComputerName = computerName,
                Credential = credential,
                ScriptName = "Set-VcpFriendlyNameScript.ps1",
                Parameters = new Dictionary<string, string>
                {
                    {
                        "NewPluginName",
                        string.IsNullOrEmpty(computerName) ? Resources.VCPDefaultName : computerName.Split('.')[0]
                    },
                    {
                        "LogPath",
                        logPath
                    }
                }
            }.Execute();
            if (vCPSetNameResult.State != ResultState.Succeeded)
            {
                return OperationActionResult.Failed;
            }
            return OperationActionResult.Completed;
        }

        protected virtual OperationActionResult RebootIfRequired(OperationAction parent, string computerName, NetworkCredential credential)
        {
            // Skipped rather than Completed, so the workflow shows that no reboot took place.
            if (!base.Configuration.RebootRequired)
            {
                return OperationActionResult.Skipped;
            }
            RebootConfiguration rebootConfiguration = new RebootConfiguration
            {
                OperationalServer = new StorableConnectionData
                {
                    Host = computerName,
                    Credential = credential
                }
            };
            // Refuses with Error to reboot the machine the deployment runs on.
            if (RemoteAction<IRemoteActionResult>.IsLocal(computerName))
            {
                return OperationActionResult.Error;
            }
            // Reads the remote machine's clock; its WMI datetime string is converted and passed as
            // SkipIfBootUpAfter.
            SystemInfoInstallResult systemInfoInstallResult = new GetSystemInfoInstallAction
            {
                ComputerName = computerName,
                Credential = credential
            }.Execute();
            if (!rebootConfiguration.RebootRequestTime.HasValue)
            {
                rebootConfiguration.RebootRequestTime = ManagementDateTimeConverter.ToDateTime(systemInfoInstallResult.LocalDateTime);
            }
            RebootInstallResult rebootInstallResult = new RebootInstallAction
            {
                ComputerName = computerName,
                Credential = credential,
                SkipIfBootUpAfter = rebootConfiguration.RebootRequestTime.Value,
                NotWaitUntilBoot = rebootConfiguration.NotWaitUntilBoot
            }.Execute();
            if (rebootInstallResult.State == ResultState.Succeeded)
            {
                rebootConfiguration.RebootRequestTime = null;
            }
            Log.Write($"Remote reboot finished for Server: {computerName}, State: {rebootInstallResult.State}");
            // A reboot the action itself skipped is reported as Skipped; otherwise the result
            // state is mapped to an operation result.
            if (!rebootInstallResult.Skipped)
            {
                return FromResultState(rebootInstallResult.State);
            }
            return OperationActionResult.Skipped;
        }

        protected virtual void ClearDynamicData(NTree<Action> root)
        {
            // Removes the map entries of every descendant but keeps the root's own entry, because
            // BuildPluginsWorkflow looks that entry up next. The traversal must come before
            // Children.Clear, since it walks those children.
            root.Traverse(delegate (NTree<Action> a)
            {
                if (a != root)
                {
                    StepActionMap.RemoveAll((Tuple<NTree<Step>, NTree<Action>> t) => t.Item2 == a);
                }
            });
            root.Children.Clear();
        }

        protected virtual void InsertMeta(Tuple<NTree<Step>, NTree<Action>> tuple, NTree<Action> container, string meta)
        {
            // Uses the tuple's current position, which moves forward by one after each insert.
            InsertMeta(tuple.Item1, container, StepActionMap.IndexOf(tuple), meta);
        }

        protected virtual void InsertMeta(NTree<Step> step, NTree<Action> container, int mapIndex, string meta)
        {
            StepActionMap.Insert(mapIndex, Tuple.Create(step, container));
            // Expands the fragment under the container's name key.
            TemplateFragmentBase.InsertTemplate(this, container.NameKey, meta);
        }

        protected virtual string GetActionObjectId(Action parent, string tag)
        {
            // Climbs from the action's node until the parent carries the given tag and returns
            // that node's tag. With PLUGINS this is the host container's tag, the host name; if no
            // ancestor matches, it returns the tree root's tag.
            NTree<Action> nTree = Actions.AllNodes.First((NTree<Action> a) => a.Data == parent);
            while (nTree.Parent != null && !tag.Equals(nTree.Parent.Data.Tag))
            {
                nTree = nTree.Parent;
            }
            return nTree.Data.Tag;
        }
    }
}
