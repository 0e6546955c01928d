/*
 * Registers deployment pre-checks under caller-given action keys. Each Set* method hands SetMethod
 * a lambda that runs a prerequisite or install-action object against a host and turns the outcome
 * into Success or Fail, often with a message in parent.Details. The Validate* helpers take the
 * host and credential as arguments, so one check can be repeated for several machines. State
 * passes between actions through Configuration: SetConnection fills the server group alias and
 * host names that SetConnectionEnvironment later iterates, so it must run first, and
 * SetValidateInstaller stores InstallerVersion. ClearDynamicData, InsertMeta and GetActionObjectId
 * keep StepActionMap and the action tree in step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using EvveVex.SmartDeployment.Actions;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Actions.Vim;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Common.Executive;
using EvveVex.SmartDeployment.Common.Vim;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.Helpers;
using Action = EvveVex.SmartDeployment.Engine.Model.Action;

namespace EvveVex.SmartDeployment.Templates.VasaProvider
{
    public abstract class VasaProviderBaseTemplate<T> : ActionTemplate<T> where T : VasaProviderBaseConfiguration<T>, new()
    {
        /// <summary>
        /// Service names meant for the serviceName argument of ValidateServiceStarted.
        /// </summary>
        protected const string VASA_SERVICE_NAME = "dcsvasa";
        protected const string DCSX_SERVICE_NAME = "Dcsx";

        /// <summary>
        /// Abstract hooks that a concrete template supplies for its own action keys.
        /// </summary>
        protected abstract void SetStorageArray(string actionKey);
        protected abstract void SetInstaller(string actionKey);
        protected abstract void SetVim(string actionKey);

        /// <summary>
        /// Only the EulaAccepted flag is checked, and a false value puts the not-accepted message
        /// into parent.Details.
        /// </summary>
        protected virtual void SetAcceptEula(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                if (!Configuration.EulaAccepted)
                {
                    parent.Details = Resources.EulaNotAcceptedMessage;
                    return OperationActionResult.Fail;
                }

                return OperationActionResult.Success;
            });
        }

        protected virtual void SetConnection(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                var prerequisite = new ExecutiveConnectionPrerequisite
                {
                    ComputerName = Configuration.NodeConnection.Host,
                    Credential = Configuration.NodeConnection.Credential
                };

                var prerequisiteResult = prerequisite.Execute();
                // On any non-success state this returns Fail at once, before ServerGroup is read.
                if (prerequisiteResult.State != ResultState.Success)
                {
                    return OperationActionResult.Fail;
                }

                // These values are only set once the connection succeeds. SetConnectionEnvironment
                // loops over the host names, and the summary reports both values.
                Configuration.ServerGroupAlias = prerequisiteResult.ServerGroup.Alias;
                Configuration.ServerGroupHostNames = prerequisiteResult.ServerGroup.HostNames;

                return OperationActionResult.Success;
            });
        }

        protected virtual void SetMirrorMapping(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                return ValidateSystemMirrorMapping(parent, Configuration.NodeConnection.Host,
                    Configuration.NodeConnection.Credential);
            });
        }

        protected virtual void SetConnectionEnvironment(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                // Each host in the server group is tried with the node credential. The first host
                // that fails stops the loop and puts its name and fail reason into the details. An
                // empty host list succeeds.
                foreach (var hostname in Configuration.ServerGroupHostNames)
                {
                    var prerequisite = new ConnectionPrerequisite
                    {
                        ComputerName = hostname,
                        Credential = Configuration.NodeConnection.Credential
                    };

                    var prerequisiteResult = prerequisite.Execute();

                    if (prerequisiteResult.State != ResultState.Success)
                    {
                        parent.Details = string.Format(VasaProviderResources.CannotConnectToServer, hostname,
                            prerequisiteResult.FailReason);
                        return OperationActionResult.Fail;
                    }
                }

                return OperationActionResult.Success;
            });
        }

        protected virtual void SetValidateInstaller(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                // Reads the version resource of the installer file named by InstallerPath.
                var vasaInstallerVersionInfo = FileVersionInfo.GetVersionInfo(Configuration.InstallerPath);

                // Fails if the product version is below the required version, or if the product
                // name matches neither accepted name (case-insensitive). For example, a required
                // 2.2 with a file version of "2.1.0" fails on the first test. A ProductVersion
                // that Version cannot parse throws here instead of returning Fail.
                if (new Version(vasaInstallerVersionInfo.ProductVersion) < Configuration.RequiredVasaProviderVersion ||
                    (String.Compare(vasaInstallerVersionInfo.ProductName, VasaProviderResources.VasaProviderProductName,
                         StringComparison.OrdinalIgnoreCase) != 0 &&
                     String.Compare(vasaInstallerVersionInfo.ProductName,
                         VasaProviderResources.VasaProviderPreviewProductName, StringComparison.OrdinalIgnoreCase) !=
                     0))
                {
                    return OperationActionResult.Fail;
                }

                // Stored so that GetSummary can report the installer version.
                Configuration.InstallerVersion = Version.Parse(vasaInstallerVersionInfo.ProductVersion);

                return OperationActionResult.Success;
            });
        }

        protected virtual OperationActionResult ValidateSystemVersion(OperationAction parent, string computerName,
            NetworkCredential credential)
        {
            var prerequisite = new SystemVersionPrerequisite
            {
                ComputerName = computerName,
                Credential = credential,
                Versions = new List<FullVersion>()
                {
                    new FullVersion()
                }
            };

            var prerequisiteResult = prerequisite.Execute();

            // Two separate tests share one message: the machine must be a server edition, and its
            // version must be no lower than the WindowsVersions.V2016 constant.
            if (!prerequisiteResult.ActualVersion.IsServer)
            {
                parent.Details.Text = string.Format(Resources.NotSupportedSystemOnMessage, computerName);
                return OperationActionResult.Fail;
            }

            var v2016 = WindowsVersions.V2016;
            if (prerequisiteResult.ActualVersion.Version < v2016)
            {
                parent.Details.Text = string.Format(Resources.NotSupportedSystemOnMessage, computerName);
                return OperationActionResult.Fail;
            }

            return OperationActionResult.Success;
        }

        protected virtual OperationActionResult ValidateNetVersion(OperationAction parent, string computerName,
            NetworkCredential credential)
        {
            var prerequisite = new NetFxPrerequisite
            {
                ComputerName = computerName,
                Credential = credential
            };

            var prerequisiteResult = prerequisite.Execute();

            // Fails when the .NET Framework check does not succeed, or when the reported release
            // number is below VvolNetFxRelease. The message shows the version name looked up in
            // NetFxReleaseVersions for that required release.
            if (prerequisiteResult.State != ResultState.Success ||
                prerequisiteResult.Release < Prerequisites.VvolNetFxRelease)
            {
                parent.Details = string.Format(Resources.NetFrameworkVersionFailedOnMessage,
                    Prerequisites.NetFxReleaseVersions[Prerequisites.VvolNetFxRelease], computerName);
                return OperationActionResult.Fail;
            }

            return OperationActionResult.Success;
        }

        protected virtual OperationActionResult ValidateDiskSpace(OperationAction parent, string computerName,
            NetworkCredential credential)
        {
            var prerequisite = new DiskFreeSpacePrerequisite
            {
                ComputerName = computerName,
                Credential = credential,
                FreeSpace = 350 * 1024 * 1024
            };

            var prerequisiteResult = prerequisite.Execute();

            if (prerequisiteResult.State != ResultState.Success)
            {
                parent.Details.Text = string.Format(Resources.NotEnoughSpaceOnMessage, "350 MB", computerName);
                return OperationActionResult.Fail;
            }

            return OperationActionResult.Success;
        }

        protected virtual void SetConnectVim(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                var prerequisite = new VimConnectionPrerequisite
                {
                    ComputerName = Configuration.VimConnection.Host,
                    Credential = Configuration.VimConnection.Credential
                };

                var prerequisiteResult = prerequisite.Execute();

                // The connection state is passed straight through FromResultState, with no details
                // set.
                return FromResultState(prerequisiteResult.State);
            });
        }

        protected virtual void SetValidateVimVersion(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                var prerequisite = new GetVimAboutInfoInstallAction()
                {
                    ComputerName = Configuration.VimConnection.Host,
                    Credential = Configuration.VimConnection.Credential
                };

                var prerequisiteResult = prerequisite.Execute();

                // Version comparison treats a missing build as lower. So 6.7 fails, while 7.0 and
                // 7.0.3 pass. The API type is only checked after the version test passes.
                if (prerequisiteResult.Version < new Version(7, 0))
                {
                    return OperationActionResult.Fail;
                }

                if (prerequisiteResult.ApiType != VimApiType.VirtualCenter)
                {
                    parent.Details.Text = Resources.InvalidvSphereProduct;
                    return OperationActionResult.Fail;
                }

                return OperationActionResult.Success;
            });
        }

        protected virtual void SetValidateVimUserRole(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                var prerequisite = new GetVimRootEffectiveRoleInstallAction()
                {
                    ComputerName = Configuration.VimConnection.Host,
                    Credential = Configuration.VimConnection.Credential
                };

                var prerequisiteResult = prerequisite.Execute();

                // Succeeds only when the effective role list contains -1. Otherwise the message
                // names the connecting user.
                if (prerequisiteResult.EffectiveRole.Contains(-1) == false)
                {
                    parent.Details = string.Format(VasaProviderResources.TheUserIsNotAnAdminFormat,
                        Configuration.VimConnection.Credential.UserName);
                    return OperationActionResult.Fail;
                }

                return OperationActionResult.Success;
            });
        }

        /// <summary>
        /// Removes the StepActionMap entries that point at any node below root, then detaches its
        /// children. Root and its own map entry stay. The map cleanup has to come first, because
        /// once Children is cleared the traversal no longer reaches the descendants.
        /// </summary>
        protected virtual void ClearDynamicData(NTree<Action> root)
        {
            root.Traverse(a =>
            {
                if (!ReferenceEquals(a, root))
                {
                    StepActionMap.RemoveAll(t => t.Item2 == a);
                }
            });
            root.Children.Clear();
        }

        protected virtual void InsertMeta(Tuple<NTree<Step>, NTree<Action>> tuple, NTree<Action> container, string meta)
        {
            // Uses the tuple's current position in StepActionMap. The new entry takes that index,
            // so it sits just before the existing tuple.
            InsertMeta(tuple.Item1, container, StepActionMap.IndexOf(tuple), meta);
        }

        protected virtual void InsertMeta(NTree<Step> step, NTree<Action> container, int mapIndex, string meta)
        {
            // The map entry is added first, and then the template named by meta is inserted for
            // the container's NameKey.
            StepActionMap.Insert(mapIndex, new Tuple<NTree<Step>, NTree<Action>>(step, container));
            TemplateFragmentBase.InsertTemplate(this, container.NameKey, meta);
        }

        protected virtual string GetActionObjectId(Action parent, string tag)
        {
            // First throws if no node holds parent. The casts below assume each node's Data is an
            // Operation.
            var container = Actions.AllNodes.First(a => a.Data == parent);
            // Climbs until the next ancestor carries the wanted tag, then returns the tag of the
            // node just below it. For example, with root "A" above mid "B" above the leaf, tag "A"
            // returns "B". If no ancestor matches, the root's own tag is returned.
            while (container.Parent != null)
            {
                if (tag.Equals(((Operation)container.Parent.Data).Tag))
                {
                    break;
                }

                container = container.Parent;
            }

            return ((Operation)container.Data).Tag;
        }

        protected virtual Version RoundToBuild(Version version)
        {
            return new Version(version.Major, version.Minor, version.Build);
        }

        protected virtual OperationActionResult ValidateServiceStarted(OperationAction parent, string computerName,
            NetworkCredential credential, string serviceName)
        {
            var prerequisite = new WinServiceStartedPrerequisite
            {
                ComputerName = computerName,
                Credential = credential,
                ServiceName = serviceName,
            };

            var prerequisiteResult = prerequisite.Execute();

            // Any non-success state fails, and the message names both the service and the host.
            if (prerequisiteResult.State != ResultState.Success)
            {
                parent.Details.Text = string.Format(VasaProviderResources.VasaProviderServiceNotStarted, serviceName,
                    computerName);
                return OperationActionResult.Fail;
            }

            return OperationActionResult.Success;
        }
        protected virtual OperationActionResult ValidateSystemMirrorMapping(OperationAction parent, string computerName, NetworkCredential credential)
        {
            try
            {
                // Connects to the node and picks the first server group flagged OurGroup.
                var serverHostGroups = ServiceProxy.Connect(computerName, credential).StorageProxy.GetServerGroups();
                var serverHostGroup = serverHostGroups.First(g => g.OurGroup);

                // Fails when mirror trunk mapping is disabled on that group.
                if (!serverHostGroup.MirrorTrunkMappingEnabled)
                {
                    parent.Details.Text = VasaProviderResources.SystemManagedMirroringMappingNotEnabled;
                    return OperationActionResult.Fail;
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes Fail with its message as the details, including a
                // connection error or First finding no matching group.
                parent.Details = ex.Message.ToString();
                return OperationActionResult.Fail;
            }

            return OperationActionResult.Success;
        }
    }
}
