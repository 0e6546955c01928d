/*
 * Drives the update workflow with fixed test data instead of discovered servers. Data flows
 * through the handlers in order: CollectData seeds three servers, FilterData keeps those matching
 * the configured product type, and UpdateValid requires one shared build that meets the minimum.
 * InstallerValid then checks a fixed installer build against that group build. All handlers share
 * state through Configuration. Per-server Finalize and WaitHostsRecovery handlers are registered
 * only for servers that are present when SetMethods runs and that have a node under the
 * Execution^Update action.
 */
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.Update;
using EvveVex.SmartDeployment.Templates.Helpers;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using static EvveVex.SmartDeployment.Engine.Model.OperationAction;

namespace EvveVex.SmartDeployment.Templates.Test
{
    public class UpdateTestTemplate : UpdateTemplate
    {
        /// <summary>
        /// Combined with UpdateTag to form the key Execution^Update, used to find the node that
        /// holds the per-server steps.
        /// </summary>
        private const string ExecutionTag = "Execution";

        private const string UpdateTag = "Update";

        public override void SetMethods()
        {
            SetMethod("Validation^Update^CollectData", delegate
            {
                // Test
                Configuration.Servers = new List<StorableServerData>
                {
                    new StorableServerData
                    {
                        Host = "server1",
                        Id = "server1",
                        DetectedBuild = new Version("15.0.702.0"),
                        ProductType = "VSAN",
                    },
                    new StorableServerData
                    {
                        Host = "server2",
                        Id = "server2",
                        DetectedBuild = new Version("15.0.702.0"),
                        ProductType ="VSAN",
                    },
                    new StorableServerData
                    {
                        Host = "server3",
                        Id = "server3",
                        DetectedBuild = new Version("15.0.900.0"),
                        ProductType = "Standard",
                    },
                };
                Configuration.ServerGroupAlias = "Server Group Alias";
                return OperationActionResult.Success;
            });

            SetMethod("Validation^Update^FilterData", delegate (OperationAction parent)
            {
                // Keep the original discovered data.
                List<StorableServerData> filteredServers = Configuration.Servers
                    .Where(s => Configuration.ProductType.Equals(s.ProductType, StringComparison.OrdinalIgnoreCase)).ToList();

                if (filteredServers.Count == 0)
                {
                    parent.Details = string.Format(UpdateResources.NoServerByProductType, ProductTypes.GetProductName(Configuration.ProductType));
                    return OperationActionResult.Fail;
                }

                // _skip is true when no server was excluded; in that case the result is Success,
                // otherwise it is Skip.
                bool _skip = Configuration.Servers.Count == filteredServers.Count;
                if (!_skip)
                {
                    IEnumerable<string> skippedCaptions = Configuration.Servers.Except(filteredServers).Select(s => s.Caption);
                    // Joins the excluded captions with ", ". Aggregate needs at least one item,
                    // and that holds here because the counts differ.
                    Configuration.SkippedServers = skippedCaptions.Aggregate((c, s) => string.Format("{0}, {1}", c, s));

                    string message = string.Format(UpdateResources.ExcludedServerByProductType, Configuration.SkippedServers, Configuration.ProductType);
                    parent.Details = message;
                    Log.Write(message);
                }

                // Update the filtered servers to be processed.
                Configuration.Servers = filteredServers;

                // Servers has already been narrowed at this point, so a Skip result still passes
                // on only the matching servers.
                return _skip ? OperationActionResult.Success : OperationActionResult.Skip;
            });

            SetMethod("Validation^Update^UpdateValid", delegate (OperationAction parent)
            {
                var servers = Configuration.Servers;

                // At this point narrow down the discovered data to our update scope.
                Version groupBuild = servers.First(s => s.DetectedBuild != null).DetectedBuild;
                if (servers.Select(s => s.DetectedBuild).All(groupBuild.Equals) == false)
                {
                    parent.Details.Text = string.Format(Resources.SameBuildFailedMessage);
                    return OperationActionResult.Fail;
                }

                // Every build now equals groupBuild, so if any server is below the minimum they
                // all are, and the first one is named in the message.
                StorableServerData unsupportedServer = servers.FirstOrDefault(s => s.DetectedBuild < UpdateConfiguration.MinSupportedBuild);
                if (unsupportedServer != null)
                {
                    parent.Details.Text = string.Format(Resources.MinBuildFailedMessage, unsupportedServer.Caption, UpdateConfiguration.MinSupportedBuild);
                    return OperationActionResult.Fail;
                }

                // Storing the build version for convenience since we need it in all wizard steps.
                Configuration.ServerGroupVersion = groupBuild;
                return OperationActionResult.Success;
            });

            SetMethod("GenerateExecutionFlow", delegate
            {
                UpdateExecutionFlow();
                return OperationActionResult.Success;
            });

            SetMethod("Execution^InstallerValid", delegate (OperationAction parent)
            {
                Version installerBuild = new Version("15.0.901.0");
                if (installerBuild < UpdateConfiguration.MinInstallerBuild)
                {
                    parent.Details.Text = string.Format(Resources.NotSupportedBuild, SSVHelper.GetVersionDisplayName(UpdateConfiguration.MinInstallerBuild));
                    return OperationActionResult.Fail;
                }

                // InstallerBuild is stored before the range check, so it stays set even when the
                // check fails.
                Configuration.InstallerBuild = installerBuild;
                if ((Configuration.ServerGroupVersion < installerBuild && SSVHelper.IsUpgradeAllowed(installerBuild, Configuration.ServerGroupVersion)) == false)
                {
                    // Separates the two failures: an installer no newer than the group build is
                    // reported as an invalid build; otherwise the gap is too large and the minimum
                    // supported version is reported.
                    if (installerBuild <= Configuration.ServerGroupVersion)
                    {
                        parent.Details.Text = string.Format(UpdateResources.UpdateInvalidBuild, SSVHelper.GetVersionDisplayName(installerBuild));
                        return OperationActionResult.Fail;
                    }

                    parent.Details.Text = string.Format(UpdateResources.UpdateInvalidRange, SSVHelper.GetVersionDisplayName(SSVHelper.GetMinimumSupportedVersion(installerBuild)));
                    return OperationActionResult.Fail;
                }
                //OOB demo Eula.
                Configuration.Eula = Resources.UI_DEBUG_EULA;
                parent.Details.Text = string.Format("{0}", SSVHelper.GetVersionDisplayName(installerBuild));
                return OperationActionResult.Success;
            });

            SetMethod("Execution^AdjustUIFlow", delegate
            {
                AdjustUiFlow();
                return OperationActionResult.Success;
            });

            // Using testing will always proceed on version card.
            SetMethod("Execution^Initialize", delegate
            {
                // Starts processing at the first server; First throws if Servers is empty.
                Configuration.CurrentServer = Configuration.Servers.First();
                return OperationActionResult.Success;
            });

            // Find all servers to be processed in execution tree.
            var updateNode = Actions.TryFindByNameKey(string.Format("{0}^{1}", ExecutionTag, UpdateTag));
            // Registration reads Configuration.Servers as it stands when SetMethods runs; with no
            // update node or a null list, no per-server handlers are registered.
            if (updateNode == null || Configuration.Servers == null)
            {
                return;
            }

            foreach (StorableServerData server in Configuration.Servers)
            {
                // For example, an update node NameKey of Execution^Update and host server1 give
                // Execution^Update^server1.
                string serverKey = string.Format("{0}^{1}", updateNode.NameKey, server.Host);
                if (updateNode.TryFindByNameKey(serverKey) == null)
                {
                    continue;
                }

                SetMethod(string.Format("{0}^Finalize", serverKey), delegate
                {
                    // The closure reads Configuration when it runs, not the loop's server. Any
                    // server other than the last advances through MoveNextServer, and its return
                    // value decides between Success and Fail. The last server, matched by Id, just
                    // succeeds.
                    bool _isLastServer = Configuration.Servers.Last().Id.Equals(Configuration.CurrentServer.Id);
                    return _isLastServer == false ? MoveNextServer() ? OperationActionResult.Success : OperationActionResult.Fail : OperationActionResult.Success;
                });
                SetMethod(string.Format("{0}^WaitHostsRecovery", serverKey), delegate
                {
                    // A WaitHostsDelay of zero or less returns SuccessReboot; any positive delay
                    // returns plain Success.
                    return Configuration.WaitHostsDelay > 0 ? OperationActionResult.Success : OperationActionResult.SuccessReboot;
                });
            }
        }
    }
}
