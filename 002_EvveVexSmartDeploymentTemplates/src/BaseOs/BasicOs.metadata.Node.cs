/*
 * Builds the steps that join a second server to an existing server group and cluster, after
 * installing and validating it. CreateClusterNode binds each named step in a fixed order, and each
 * step binds its delegate through SetMethod or SetMethodWithCheck. The delegates read the shared
 * Configuration, mostly the hosts of Server1 and Server2 and the dcsAdmin credential, and write
 * status text to parent.Details. CheckClusterConnectivity also stores the discovered cluster name
 * in Configuration.ClusterName.
 */
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Engine.Model;
using System;
using System.Net;

namespace EvveVex.SmartDeployment.Templates.BaseOs {
    public class BaseOsNodeTemplateFragment : BaseOsTemplateFragment {

        public BaseOsNodeTemplateFragment(MetaTemplate parent) : base(parent) {
        }

        /// <summary>
        /// Binds the steps in order. The cluster checks come after the installs and reboots, and
        /// the server-group join precedes the cluster node addition.
        /// </summary>
        public void CreateClusterNode() {
            CheckConnectivity();
            GetConfiguration();
            Validation_Software();
            Validation_Hardware();
            AdapterConfiguration();
            ConfigureAdapters();
            Reboot_Features();
            Installation_Features();
            Installation_MPIO();
            Installation_SSV_InstallerCompatibility();
            Installation_SSV();
            Reboot_SSV();
            Installation_SSV_Hotfixes();
            CheckServerGroupConnectivity();
            CheckClusterConnectivity();
            ValidateClusterConfiguration();
            AppendToServerGroup();
            Installation_SSVConfig_Node();
            Installation_SSVConfig_Ports();
            Installation_Cluster_Validation();
            AddClusterNode();
        }

        public void CheckServerGroupConnectivity() {
            // Looks up the step names for the key in ServerSteps and uses the first one. A lookup
            // that returns no entries makes the index fail before any step is bound.
            CheckServerGroupConnectivity(steps(Configuration.ServerSteps, "Setup^CheckConnectivity")[0]);
        }

        public void CheckServerGroupConnectivity(string step) {
            SetMethod(step, (parent) => {
                var prereq = new ExecutiveConnectionPrerequisite() {
                    ComputerName = Configuration.Server2.Host,
                    Credential = Configuration.dcsAdmin,
                };
                // FromResultState turns the prerequisite's state into the step's operation result,
                // so a failed connection makes this step fail.
                return FromResultState(prereq.Execute().State);
            });
        }

        public void CheckClusterConnectivity() {
            CheckClusterConnectivity(steps(Configuration.ServerSteps, "Setup^CheckClusterConnectivity")[0]);
        }

        public void CheckClusterConnectivity(string step) {
            SetMethod(step, (parent) => {
                // Probes Server2 as the single listed node. The cluster's real name comes back in
                // ActualName rather than from the Name given here.
                var prereq = new ClusterPrerequisite() {
                    ComputerName = Configuration.Server2.Host,
                    Name = "TARGET_CLUSTER",
                    NodeList = new string[] { Configuration.Server2.Host },
                    AddressList = new IPAddress[] { IPAddress.Any },
                    UsePacketPrivacy = true
                };
                var result = prereq.Execute();
                // A null, empty or whitespace-only name counts as no cluster found. The step then
                // fails with the resource message.
                if (string.IsNullOrWhiteSpace(result.ActualName)) {
                    parent.Details = string.Format(Templates.Resources.ClusterNotFoundMessage);
                    return OperationActionResult.Error;
                }
                // The chained assignment shows the name in the step details and also keeps it in
                // Configuration.ClusterName.
                parent.Details = Configuration.ClusterName = result.ActualName;
                return OperationActionResult.Success;
            });
        }

        public void ValidateClusterConfiguration() {
            ValidateClusterConfiguration(steps(Configuration.ServerSteps, "Setup^ValidateClusterConfiguration")[0]);
        }

        public void ValidateClusterConfiguration(string step) {
            SetMethod(step, (parent) => {
                // Runs the same probe as CheckClusterConnectivity, then also checks the cluster's
                // domain.
                var prereq = new ClusterPrerequisite() {
                    ComputerName = Configuration.Server2.Host,
                    Name = "TARGET_CLUSTER",
                    NodeList = new string[] { Configuration.Server2.Host },
                    AddressList = new IPAddress[] { IPAddress.Any },
                    UsePacketPrivacy = true
                };
                var result = prereq.Execute();
                if (string.IsNullOrWhiteSpace(result.ActualName)) {
                    parent.Details = string.Format(Templates.Resources.ClusterNotFoundMessage);
                    return OperationActionResult.Error;
                }
                // The domain match ignores case. For example, "Corp.Local" equals "corp.local",
                // and the step passes.
                if (!result.Domain.Equals(Configuration.Domain, StringComparison.OrdinalIgnoreCase)) {
                    parent.Details = string.Format(Templates.Resources.SameDomainMessage, Configuration.Server1, result.Domain);
                    return OperationActionResult.Error;
                }
                return OperationActionResult.Success;
            });
        }

        public void AppendToServerGroup() {
            AppendToServerGroup(steps(Configuration.ServerSteps, "Setup^ServerGroup")[0]);
        }

        public void AppendToServerGroup(string step) {
            // The first delegate pairs Server2 with Server1 as partner, passing the auto-login
            // setting. The second delegate checks that pairing through PairPrerequisite with the
            // same hosts and credential.
            SetMethodWithCheck(step, (parent) => {
                var action = new PairInstallAction() {
                    ComputerName = Configuration.Server2.Host,
                    Credential = Configuration.dcsAdmin,
                    Partner = Configuration.Server1.Host,
                    DisableLogin = Configuration.DisableAutoLogin
                };
                return FromResultState(action.Execute().State);
            }, (parent) => {
                var prereq = new PairPrerequisite() {
                    ComputerName = Configuration.Server2.Host,
                    Credential = Configuration.dcsAdmin,
                    Partner = Configuration.Server1.Host
                };
                return FromResultState(prereq.Execute().State);
            });
        }

        public void AddClusterNode() {
            // Uses a fixed step name instead of looking one up in ServerSteps.
            AddClusterNode("Cluster^AddNode");
        }

        public void AddClusterNode(string step) {
            SetMethodWithCheck(step, (parent) => {
                // Passes Server2's host as ClusterName and Server1's host as the node Name. The
                // check delegate below tests the same pair with packet privacy.
                var action = new ClusterNodeInstallAction() {
                    ClusterName = Configuration.Server2.Host,
                    Name = Configuration.Server1.Host
                };
                return FromResultState(action.Execute().State);
            }, (parent) => {
                var prereq = new ClusterNodePrerequisite() {
                    ComputerName = Configuration.Server2.Host,
                    Name = Configuration.Server1.Host,
                    UsePacketPrivacy = true
                };
                return FromResultState(prereq.Execute().State);
            });
        }
    }
}
