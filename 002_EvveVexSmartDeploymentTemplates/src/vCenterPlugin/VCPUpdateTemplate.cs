/*
 * Builds the update workflow for VCP across a server group: Meta applies fragments to the
 * VCPUpdate resource, and SetMethods binds delegates to action keys under Eula, StorageArray and
 * Installer. UpdateVCPServersMapping is the shared state. The Connection action fills it from the
 * server group when it is null, and CheckVCPInstalled narrows it to hosts that can be updated.
 * BuildPluginsWorkflow then adds one container per remaining host. The per-host actions map their
 * own action back to a host name through GetActionPluginHost, so they depend on the narrowed list.
 */
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Model.Config;
using System;
using System.Linq;
using Action = EvveVex.SmartDeployment.Engine.Model.Action;

namespace EvveVex.SmartDeployment.Templates.vCenterPlugin
{
    public class VCPUpdateTemplate : VCPBaseTemplate<VCPUpdateConfiguration>
    {
        public override string[] Meta
            => ApplyFragments(Resources.VCPUpdate);

        public VCPUpdateTemplate()
        {
            MetaFragment = Resources.VCPUpdate_fragment;  
        }
        public override void SetMethods()
        {
            SetAcceptEula("Eula");
            SetStorageArray("StorageArray");
            SetInstaller("Installer");
        }

        protected virtual void SetStorageArray(string actionKey)
        {
            // Keys such as "StorageArray^Access" must equal the NameKeys of actions in the tree,
            // since SetMethod binds by key.
            SetAccess(actionKey + "^Access");
            SetConnection(actionKey + "^Connection");
            SetConnectionEnvironment(actionKey + "^ConnectionEnvironment");
            SetVersion(actionKey + "^Version");
            CheckVCP (actionKey + "^CheckVCPInstalled");
            SetBuild(actionKey + "^Build");
        }

        protected override void SetConnection(string actionKey)
        {
            SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
            {
                // tests the connection with the server the vCenter PowerCLI plugin is on

                var prereq = new ExecutiveConnectionPrerequisite();
                prereq.ComputerName = Configuration.NodeConnection.Host;
                prereq.Credential = Configuration.NodeConnection.Credential;

                var result = prereq.Execute();
                // A failed connection returns Failed without setting Details.
                if (result.State != ResultState.Succeeded)
                {
                    return OperationActionResult.Failed;
                }

                // If configuration.UpdateVCPServersMapping is null from a setup guide, set a value with hostname from ServerGroup
                Configuration.ServerGroupAlias = result.ServerGroup.Alias;
                Configuration.ServerGroupHostNames = result.ServerGroup.HostNames;

                if (Configuration.UpdateVCPServersMapping == null) 
                {
                    Configuration.UpdateVCPServersMapping = result.ServerGroup.HostNames.Select(server => new UpdateVCPServerConfiguration(server)).ToArray();
                }
                    

                return OperationActionResult.Completed;
            });
        }

        protected override void SetConnectionEnvironment(string actionKey)
        {
            SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
            {
                // Stops at the first unreachable host; Details names that host and the reason, and
                // later hosts are not tried.
                foreach (string hostname in Configuration.UpdateVCPServersMapping.Select(x => x.Hostname))
                {
                    var prereq = new ConnectionPrerequisite();
                    prereq.ComputerName = hostname;
                    prereq.Credential = Configuration.NodeConnection.Credential;

                    var connectionResult = prereq.Execute();

                    if (connectionResult.State != ResultState.Succeeded)
                    {
                        parent.Details = string.Format(VCPResources.CannotConnectToServer, hostname, connectionResult.FailReason);

                        return OperationActionResult.Failed;
                    }
                }

                return OperationActionResult.Completed;
            });

        }

        protected virtual void CheckVCP(string actionKey)
        {
            SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
            {
                foreach (string server in Configuration.UpdateVCPServersMapping.Select(x => x.Hostname))
                {
                    var prereq = new NonMsiProductPrerequisite();
                    prereq.ComputerName = server;
                    prereq.ProductCode = Configuration.RestSupportProductCode;
                    prereq.Credential = Configuration.NodeConnection.Credential;

                    var productResult = prereq.Execute();

                    // A host counts as installed only when the product is found at
                    // RequiredVCPVersion or higher. Hosts that fail the check are not reset, so a
                    // preset VCPInstalled of true survives.
                    if (productResult.State == ResultState.Succeeded && productResult.DetectedVersion.CompareTo(Configuration.RequiredVCPVersion) >= 0)
                    {
                        // Array.Find compares host names case-sensitively and returns the first
                        // match. With duplicate host names, only the first entry is marked, and
                        // the duplicate is dropped below.
                        Array.Find(Configuration.UpdateVCPServersMapping, x => x.Hostname.Equals(server)).VCPInstalled = true;
                        Array.Find(Configuration.UpdateVCPServersMapping, x => x.Hostname.Equals(server)).VCPVersion = productResult.DetectedVersion.ToString();
                    }
                }

                // All returns true on an empty array, so an empty mapping also fails here with the
                // no-install message.
                if (Configuration.UpdateVCPServersMapping.All(b => b.VCPInstalled.Equals(false)))
                {
                    parent.Details = VCPResources.NoVCPInstalledMessage;
                    return OperationActionResult.Failed;
                }

                Configuration.UpdateVCPServersMapping = Configuration.UpdateVCPServersMapping.Where(x => x.VCPInstalled).ToArray();
   
                if (Configuration.InstallerVersion != null)
                {
                    // Keeps only hosts below the installer version. For example, with installer
                    // 7.2, a host at 7.1 stays and a host at 7.2 is dropped; if none stay, the
                    // action fails.
                    Configuration.UpdateVCPServersMapping = Configuration.UpdateVCPServersMapping.Where(x => Version.Parse(x.VCPVersion).CompareTo(Configuration.InstallerVersion) < 0).ToArray();

                    if (Configuration.UpdateVCPServersMapping.Count() == 0)
                    {
                        parent.Details = string.Format(VCPResources.VCPNotUpgradableMessage, Configuration.InstallerVersion);
                        return OperationActionResult.Failed;
                    }
                }

                return OperationActionResult.Completed;

            });
        }

        protected override void BuildPluginsWorkflow(string tag, string meta)
        {
            // find the tag container
            var root = Actions.AllNodes.First(s => tag.Equals(s.Data.Tag));

            // clear all children
            ClearDynamicData(root);

            // find the step entry using the target root
            Tuple<NTree<Step>, NTree<Action>> step = StepActionMap.First(t => t.Item2 == root);

            // modify and replace the root node
            foreach (string hostName in Configuration.UpdateVCPServersMapping.Select(x => x.Hostname))
            {
                // Each host gets its own container under the tagged root, and the fragment meta is
                // inserted beneath it. The host name is used as the node name, title and tag.
                var pluginRoot = root.AddChild(new ContainerAction { Name = hostName, Title = hostName, });
                pluginRoot.Name = hostName;
                pluginRoot.Data.Tag = hostName;

                InsertMeta(step, pluginRoot, meta);

                // AltTitle carries the host name onto the actions in that host's subtree so they
                // can be told apart.
                pluginRoot.AllNodes.ToList()
                    .ForEach(action => action.Data.AltTitle = hostName);
            }

        }

        protected virtual string GetActionPluginHost(OperationAction parent, string tag)
        {
            var objectId = GetActionObjectId(parent, tag);

            // Matches the action's object id against the host names, ignoring case. First throws
            // InvalidOperationException when no host in the narrowed mapping matches.
            return Configuration.UpdateVCPServersMapping.Select(x => x.Hostname).First(t => t.Equals(objectId, StringComparison.OrdinalIgnoreCase));
        }

        #region Actions
        protected override void SetInstaller(string actionKey)
        {
            // For updates, the installer step has only the Validate action bound.
            SetValidateInstaller(actionKey + "^Validate");
        }

        protected override void SetPluginMethods(NTree<Action> action)
        {
            string key = action.NameKey;

            // Per-host keys hang under the plugin container's NameKey, so each host's Run, SetName
            // and Reboot actions get their own delegates.
            SetValidateVCPUpdateCompatible(key + "^CheckVCPUpdateCompatible");
            SetUpdateVCP(key + "^Run");
            SetNameVCP(key + "^SetName");
            SetRebootIfRequired(key + "^Reboot");

        }

        protected virtual void SetValidateVCPUpdateCompatible(string actionKey)
        {
            SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
            {
                string hostname = GetActionPluginHost(parent, PluginsTag);

                var prereq = new NonMsiProductPrerequisite();
                prereq.ComputerName = hostname;
                prereq.ProductCode = Configuration.RestSupportProductCode;
                prereq.Credential = Configuration.NodeConnection.Credential;

                var productResult = prereq.Execute();

                // Fails when the host already has the installer version or newer; for example,
                // detected 7.2 with installer 7.2 fails. If detection fails or InstallerVersion is
                // null, the action completes.
                if (productResult.State == ResultState.Succeeded && Configuration.InstallerVersion != null && productResult.DetectedVersion.CompareTo(Configuration.InstallerVersion) >= 0)
                {
                    parent.Details = string.Format(VCPResources.VCPNotUpgradableMessage, Configuration.InstallerVersion);
                    return OperationActionResult.Failed;
                }

                return OperationActionResult.Completed;
            });
        }

        protected virtual void SetUpdateVCP(string actionKey)
        {
            SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
            {
                string hostname = GetActionPluginHost(parent, PluginsTag);

                // The host is resolved when the action runs, not when it is bound, so one delegate
                // shape serves every host container.
                return InstallVCP(parent, hostname, Configuration.NodeConnection.Credential);
            });
        }

        protected virtual void SetNameVCP(string actionKey)
        {
            SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
            {
                string hostname = GetActionPluginHost(parent, PluginsTag);

                return SetNameVCPBase(parent, hostname, Configuration.NodeConnection.Credential);
            });
        }
        protected virtual void SetRebootIfRequired(string actionKey)
        {
            SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
            {
                string hostname = GetActionPluginHost(parent, PluginsTag);

                // Whether a reboot happens is decided inside RebootIfRequired for the resolved
                // host.
                return RebootIfRequired(parent, hostname, Configuration.NodeConnection.Credential);
            });
        }
        #endregion
    }
}
