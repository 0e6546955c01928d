/*
 * Builds and runs the install workflow for the vCenter plugin across the hosts of a storage server
 * group. The Connection step reads the node's server group, records its alias and host names, and
 * fills or checks the list of hosts to install on. Later steps read that list: each host is
 * checked for reachability, then hosts that already have the required plugin version are removed
 * from it. BuildPluginsWorkflow adds one container subtree per remaining host. Each per-host
 * action finds its host again through GetActionPluginHost and then runs the install, naming and
 * reboot helpers with the node credential.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvveVex.SmartDeployment.Actions.Update;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Model.Config;
using Action = EvveVex.SmartDeployment.Engine.Model.Action;

namespace EvveVex.SmartDeployment.Templates.vCenterPlugin
{
    public class VCPTemplate : VCPBaseTemplate<VCPConfiguration>
    {
        /// <summary>
        /// Resolves fragments in the VCP resource through ApplyFragments, using the MetaFragment
        /// set in the constructor.
        /// </summary>
        public override string[] Meta => ApplyFragments(global::EvveVex.SmartDeployment.Templates.Resources.VCP);

        public VCPTemplate()
        {
            MetaFragment = global::EvveVex.SmartDeployment.Templates.Resources.VCP_fragment;
        }

        public override void SetMethods()
        {
            SetAcceptEula("Eula");
            SetStorageArray("StorageArray");
            SetInstaller("Installer");
        }

        /// <summary>
        /// Each sub-step key is the parent key followed by "^" and a suffix, e.g.
        /// "StorageArray^Clean".
        /// </summary>
        protected virtual void SetStorageArray(string actionKey)
        {
            SetAccess(actionKey + "^Access");
            SetConnection(actionKey + "^Connection");
            SetConnectionEnvironment(actionKey + "^ConnectionEnvironment");
            SetVersion(actionKey + "^Version");
            SetValidateClean(actionKey + "^Clean");
            SetBuild(actionKey + "^Build");
        }

        protected override void SetConnection(string actionKey)
        {
            // On success this step stores the server group alias and host names, which later steps
            // in this template rely on.
            SetMethod(actionKey, (parent, e) =>
            {
                var check = new ExecutiveConnectionPrerequisite
                {
                    ComputerName = Configuration.NodeConnection.Host,
                    Credential = Configuration.NodeConnection.Credential
                };
                ExecutiveConnectionResult r = check.Execute();
                if (r.State != ResultState.Succeeded)
                {
                    return OperationActionResult.Failed;
                }
                Configuration.ServerGroupAlias = r.ServerGroup.Alias;
                Configuration.ServerGroupHostNames = r.ServerGroup.HostNames;

                // With no explicit host list, every host in the group is used. Otherwise each
                // requested host must match a group host under CheckIfHostNamesAreSame. For
                // example, requested {"a","x"} against a group {"a","b"} leaves "x" unmatched.
                if (Configuration.InstallVCPServers == null)
                    Configuration.InstallVCPServers = r.ServerGroup.HostNames;
                else
                {
                    string[] unmatchedHostNames = new string[0];
                    foreach (string serverToInstall in Configuration.InstallVCPServers)
                    {
                        bool serverMatched = false;
                        foreach (string serverHostName in Configuration.ServerGroupHostNames)
                        {
                            if (IPHostVerificationPrerequisite.CheckIfHostNamesAreSame(serverToInstall, serverHostName))
                            {
                                serverMatched = true;
                                break;
                            }
                        }
                        if (!serverMatched)
                            unmatchedHostNames = unmatchedHostNames.Append(serverToInstall).ToArray();
                    }

                    if (unmatchedHostNames.Length > 0)
                    {
                        parent.Details =
                            $"These server(s) are not part of the server group '{Configuration.ServerGroupAlias}': {string.Join(", ", unmatchedHostNames)}";
                        // Unmatched hosts are reported in Details but not removed from
                        // InstallVCPServers.
                        return OperationActionResult.FaultContinue;
                    }
                }
                return OperationActionResult.Success;
            });
        }

        protected override void SetConnectionEnvironment(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                // Expects InstallVCPServers to be filled already; a null list throws here. Stops
                // at the first host that can't be reached, so any later hosts are not tried.
                foreach (string hostName in Configuration.InstallVCPServers)
                {
                    var check = new ConnectionPrerequisite
                    {
                        ComputerName = hostName,
                        Credential = Configuration.NodeConnection.Credential
                    };
                    ConnectionResult r = check.Execute();
                    if (r.State != EvveVex.SmartDeployment.Common.Entity.ResultState.Success)
                    {
                        parent.Details = string.Format(VCPResources.CannotConnectToServer, hostName, r.FailReason);
                        return OperationActionResult.FaultContinue;
                    }
                }
                return OperationActionResult.Success;
            });
        }

        protected virtual void SetValidateClean(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                var vcpInstalledServers = new List<string>();
                foreach (string hostName in Configuration.InstallVCPServers)
                {
                    var check = new NonMsiProductPrerequisite
                    {
                        ComputerName = hostName,
                        Credential = Configuration.NodeConnection.Credential,
                        ProductCode = Configuration.RestSupportProductCode,
                    };
                    ProductResult r = check.Execute();

                    // A host counts as installed only if detection succeeds and the detected
                    // version is at least RequiredVCPVersion; an older version stays on the
                    // install list.
                    if (r.State == EvveVex.SmartDeployment.Common.Entity.ResultState.Success && r.DetectedVersion.CompareTo(Configuration.RequiredVCPVersion) >= 0)
                        vcpInstalledServers.Add(hostName);
                }

                Configuration.AlreadyInstalledVCPServers = vcpInstalledServers.ToArray();
                // Removal uses exact string equality, which works because the installed names were
                // taken from this same list.
                Configuration.InstallVCPServers =
                    Configuration.InstallVCPServers
                        .Where(server => !(vcpInstalledServers.Contains(server)))
                        .ToArray();

                // The count is compared with the whole group, not with the requested list. For
                // example, with a 3-host group and all 3 already at the required version, the
                // install list ends up empty and this step reports VCPInstalledMessage.
                if (vcpInstalledServers.Count == Configuration.ServerGroupHostNames.Count())
                {
                    parent.Details = VCPResources.VCPInstalledMessage;
                    return OperationActionResult.FaultContinue;
                }
                return OperationActionResult.Success;
            });
        }

        protected virtual string GetActionPluginHost(OperationAction parent, string tag)
        {
            string argument = GetActionObjectId(parent, tag);
            // Matches the tag's object id against the install list ignoring case and returns the
            // list's own spelling. First throws InvalidOperationException if no host matches.
            return Configuration.InstallVCPServers.First(t => t.Equals(argument, global::System.StringComparison.OrdinalIgnoreCase));
        }

        protected override void SetInstaller(string actionKey)
        {
            // Only the installer validation sub-step is registered; per-host work is set up by
            // SetPluginMethods.
            SetValidateInstaller(actionKey + "^Validate");
        }

        protected override void BuildPluginsWorkflow(string tag, string meta)
        {
            // First throws if no operation node carries the tag. ClearDynamicData runs before
            // hosts are added, so rebuilding with a changed host list does not stack up stale
            // subtrees.
            NTree<Action> root = Actions.AllNodes.First(s => tag.Equals((s.Data as Operation)?.Tag));
            ClearDynamicData(root);
            var scope = StepActionMap.First(t => ReferenceEquals(t.Item2, root));

            foreach (string hostName in Configuration.InstallVCPServers)
            {
                // Each host gets its own container, and its name and tag are both set to the host
                // name.
                NTree<Action> serverProcessNode = root.AddChild(new ContainerAction {Name = hostName, Title = hostName});
                serverProcessNode.Name = hostName;
                serverProcessNode.Data.Tag = hostName;
                InsertMeta(scope, serverProcessNode, meta);
                // Setting AltTitle on every node of the subtree labels each inserted step with its
                // host.
                serverProcessNode.AllNodes.ToList().ForEach(action => action.Data.AltTitle = hostName);
            }
        }

        protected override void SetPluginMethods(NTree<Action> action)
        {
            // All three keys share the node's NameKey, so each action in a host subtree gets its
            // own method set.
            string key = action.NameKey;
            SetInstallVCP($"{key}^Run");
            SetNameVCP($"{key}^SetName");
            SetRebootIfRequired($"{key}^Reboot");
        }

        protected virtual void SetInstallVCP(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                string hostName = GetActionPluginHost(parent, PluginsTag);
                // Every host is installed with the same node credential and never with a per-host
                // credential.
                return InstallVCP(parent, hostName, Configuration.NodeConnection.Credential);
            });
        }

        protected virtual void SetNameVCP(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                string hostName = GetActionPluginHost(parent, PluginsTag);
                return SetNameVCPBase(parent, hostName, Configuration.NodeConnection.Credential);
            });
        }

        protected virtual void SetRebootIfRequired(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                string hostName = GetActionPluginHost(parent, PluginsTag);
                return RebootIfRequired(parent, hostName, Configuration.NodeConnection.Credential);
            });
        }
    }
}
