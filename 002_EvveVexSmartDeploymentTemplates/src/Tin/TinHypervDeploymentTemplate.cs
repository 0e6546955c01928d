/*
 * Adapts the Tin deployment template to Hyper-V. It adds Hyper-V validation and enablement steps
 * to the base environment actions, queries virtual switches as inventory, and deploys and
 * provisions four VMs. Each step runs an action object and passes its ResultState through
 * FromResultState. Configuration carries state between steps: FeatureInstalled links the
 * validation and enable steps, and SelectedInventoryItem supplies the switch name for every VM
 * deployment.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using EvveVex.SmartDeployment.Actions;
using EvveVex.SmartDeployment.Actions.TIN;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model;

namespace EvveVex.SmartDeployment.Templates.Tin
{
    public class TinHypervDeploymentTemplate : TinDeploymentTemplate<TinHypervDeploymentConfiguration>
    {
        /// <summary>
        /// Meta is the TinHypervDeployment resource after ApplyFragments has processed it.
        /// </summary>
        public override string[] Meta => ApplyFragments(Resources.TinHypervDeployment);

        protected override void SetValidateEnvironment(string actionKey)
        {
            base.SetValidateEnvironment(actionKey);
            // The base validation actions are registered first. The HyperV check is then added
            // under actionKey followed by ActionSeparator and HyperV.
            SetHyperV($"{actionKey}{ActionSeparator}HyperV");
        }

        protected override void SetPrepareEnvironment(string actionKey)
        {
            base.SetPrepareEnvironment(actionKey);
            // The enable step is appended in the same way, after the base preparation actions and
            // under a child key of actionKey.
            SetEnableHyperV($"{actionKey}{ActionSeparator}EnableHyperV");
        }

        protected virtual void SetHyperV(string actionKey)
        {
                SetMethod(actionKey,
                    (parent, e) => ValidateIfHypervInstalled(parent));
        }

        protected virtual OperationActionResult ValidateIfHypervInstalled(OperationAction parent)
        {
            var result = new TinHyperVPrerequisite().Execute();
            // This value is recorded before the reboot check. EnableHyperV reads it to skip
            // installation even when this step fails.
            Configuration.FeatureInstalled = result.IsHyperVInstalledCompletely;

            // A complete installation still fails the step unless localhost reports no pending
            // reboot. Any response other than False counts as needing a restart.
            if (result.IsHyperVInstalledCompletely &&
                HostContext.GetHostPendingReboot("localhost", null) != HostContext.PendingRebootResponse.False)
            {
                parent.Details = TinResources.RestartNeeded;
                return OperationActionResult.ResultFailed;
            }

            return FromResultState(result.State);
        }

        protected virtual void SetEnableHyperV(string actionKey)
        {

                SetMethod(actionKey,
                    (parent, e) => EnableHyperV(parent));


        }

        protected virtual OperationActionResult EnableHyperV(OperationAction parent)
        {
            // When validation already found the feature, the step returns Optional and the install
            // action does not run.
            if (Configuration.FeatureInstalled)
                return OperationActionResult.ResultOptional;

            var result = new TinHypervInstallAction().Execute();
            // This is set to true whatever state the install action returned.
            Configuration.FeatureInstalled = true;
            Configuration.IsRestartNeeded = result.IsRestartNeeded;

            if (result.IsRestartNeeded)
            {
                // When a restart is required, the state is overwritten with Informational before
                // mapping, whatever the action reported, and Details carries the restart message.
                result.State = ResultState.Informational;
                parent.Details = TinResources.RestartNeeded;
            }

            return FromResultState(result.State);
        }

        protected override void SetConnect(string actionKey)
        {

                SetMethod(actionKey,
                    (parent, e) => Connect(parent));


        }

        protected virtual OperationActionResult Connect(OperationAction parent)
        {
            TinHypervGetVmHostResult result = new TinHypervGetVmHostAction().Execute();

            // Any state other than Success adds a message, but the state itself is still passed
            // through FromResultState unchanged.
            if (result.State != ResultState.Success)
            {
                parent.Details = "Unable to connect to VM Host";
            }

                return FromResultState(result.State);

        }

        /// <summary>
        /// Query for virtual switches
        /// </summary>
        protected override OperationActionResult QueryInventory(OperationAction parent)
        {
            TinHypervVirtualSwitchResult result = new TinHypervGetVirtualSwitchAction().Execute();

            // Null switches are dropped, and each remaining switch is copied into a
            // TinVirtualSwitch with only its Id and Name.
            Configuration.InventoryItems = result.Switches.Where(s => s != null).Select(s => new TinVirtualSwitch()
            {
                Id = s.Id,
                Name = s.Name
            }).ToArray();

            // When no switch is left, the step fails and the reason is put in Details.
            if (Configuration.InventoryItems == null || Configuration.InventoryItems.Length == 0)
            {
                parent.Details = "No virtual switches found.";
                return OperationActionResult.ResultFailed;
            }

            return OperationActionResult.ResultSuccessful;
        }

        protected override void SetDeployHvSan1(string actionKey)
        {
            base.SetDeployHvSan1(actionKey);
            // The disk step key is built from fixed Deploy and RunBatch segments rather than from
            // actionKey, and it is registered after the base deploy action.
            SetMethod($"Deploy{ActionSeparator}RunBatch{ActionSeparator}AddDiskToHvSan1", AddDiskToHvSan1);
        }

        protected override void SetDeployHvSan2(string actionKey)
        {
            base.SetDeployHvSan2(actionKey);
            SetMethod($"Deploy{ActionSeparator}RunBatch{ActionSeparator}AddDiskToHvSan2", AddDiskToHvSan2);
        }

        /// <summary>
        /// Copies images from images\&lt;subfolder&gt; beside the executing assembly into
        /// machines\&lt;vmName&gt;, attached to the selected switch; the action's result state is
        /// returned.
        /// </summary>
        private OperationActionResult DeployHvVm(string vmName,
            string imagesSubfolder = "win",
            int memoryMb = 3000,
            string guestUser = "administrator")
        {
            // GetDirectoryName can return null, which is replaced by an empty string; Path.Combine
            // then yields relative paths such as images\win\.
            var root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
            var srcPath = Path.Combine(root, $"images\\{imagesSubfolder}\\");
            // For example, vmName hvsan1 gives the assembly folder plus machines\hvsan1\ as the
            // copy destination.
            var destPath = Path.Combine(root, $"machines\\{vmName}\\");

            // Configuration.SelectedInventoryItem must be set before any deploy step, because its
            // Name is read here.
            var result = new TinHypervDeployAction
            {
                SrcPath = srcPath,
                DestPath = destPath,
                VmName = vmName,
                GuestUser = guestUser,
                GuestPassword = "Pass@word1!",
                MemoryMb = memoryMb,
                SwitchName = Configuration.SelectedInventoryItem.Name
            }.Execute();

            return FromResultState(result.State);
        }

        protected virtual OperationActionResult AddDiskToHvSan1(OperationAction parent)
        {
            // 10 × 1024³ = 10,737,418,240. The product is computed as ulong because the first
            // operand is ulong, and it would exceed int.MaxValue in int arithmetic.
            var diskSize1 = 10ul * 1024 * 1024 * 1024;

            new TinHypervAddDiskAction
            {
                VmName = "hvsan1",
                Size = diskSize1
            }.Execute();

            return OperationActionResult.ResultSuccessful;
        }

        protected virtual OperationActionResult AddDiskToHvSan2(OperationAction parent)
        {
            // Uses the same 10,737,418,240 size as AddDiskToHvSan1, but targets the VM named
            // hvsan2.
            var diskSize1 = 10ul * 1024 * 1024 * 1024;

            new TinHypervAddDiskAction
            {
                VmName = "hvsan2",
                Size = diskSize1
            }.Execute();

            return OperationActionResult.ResultSuccessful;
        }

        protected override OperationActionResult DeployHvSan1(OperationAction parent)
        {
            const string vmName = "hvsan1";
            // Relies on the defaults: the images\win source, 3000 for memoryMb and the
            // administrator guest user.
            return DeployHvVm(vmName);
        }

        protected override OperationActionResult DeployHvSan2(OperationAction parent)
        {
            const string vmName = "hvsan2";
            return DeployHvVm(vmName);
        }

        protected override OperationActionResult DeployWinClient(OperationAction parent)
        {
            const string vmName = "winclient";
            return DeployHvVm(vmName);
        }

        protected override OperationActionResult DeployLinuxClient(OperationAction parent)
        {
            // The Linux client copies from images\linux with 1000 for memoryMb and the root guest
            // account, unlike the three Windows VMs.
            return DeployHvVm("linuxclient", "linux", 1000, "root");
        }

        protected override OperationActionResult PrepareHostFile(OperationAction parent)
        {
            var result = new TinHypervPrepareHostFileAction().Execute();
            return FromResultState(result.State);
        }

        /// <summary>
        /// Provision targets carry a evvevex_ prefix, unlike the names passed to DeployHvVm.
        /// </summary>
        protected override OperationActionResult RunProvision1(OperationAction parent)
        {
            // Two script files are passed to the first SAN VM, in this order.
            var result = new TinHypervProvisionAction
            {
                VmName = "evvevex_hvsan1",
                GuestUser = "administrator",
                GuestPassword = "Pass@word1!",
                ScriptFiles = new[] {"TinCommonWriteHosts.ps1", "TinCommonEachNode.ps1"}
            }.Execute();

            return FromResultState(result.State);
        }

        protected override OperationActionResult RunProvision2(OperationAction parent)
        {
            // Adds the CreateGroup and CreatePoolsDisks scripts to the RunProvision1 list, so
            // these two scripts go to hvsan2 only.
            var result = new TinHypervProvisionAction
            {
                VmName = "evvevex_hvsan2",
                GuestUser = "administrator",
                GuestPassword = "Pass@word1!",
                ScriptFiles = new[] {"TinCommonWriteHosts.ps1", "TinCommonEachNode.ps1", "TinCommonCreateGroup.ps1", "TinCommonCreatePoolsDisks.ps1"}
            }.Execute();

            return FromResultState(result.State);
        }

        protected override OperationActionResult RunProvision3(OperationAction parent)
        {
            // The Windows client receives the shared hosts script followed by its own Node3
            // scripts.
            var result = new TinHypervProvisionAction
            {
                VmName = "evvevex_winclient",
                GuestUser = "administrator",
                GuestPassword = "Pass@word1!",
                ScriptFiles = new[] {"TinCommonWriteHosts.ps1", "TinCommonNode3.ps1", "TinCommonNode3sm.ps1"}
            }.Execute();

            return FromResultState(result.State);
        }

        protected override OperationActionResult RunProvision4(OperationAction parent)
        {
            // Each local function wraps one action and turns its state into a bool. None of them
            // runs until the condition below calls it.
            bool Step1()
            {
                var prepResult = new TinHypervPrepareLinuxProvisionAction().Execute();
                return prepResult.State == ResultState.Success;
            }

            bool Step2()
            {
                var result = new TinHypervProvisionAction
                {
                    VmName = "evvevex_linuxclient",
                    GuestUser = "root",
                    GuestPassword = "Pass@word1!",
                    ScriptFiles = new[] { "TinCommonWriteHosts.sh", "TinCommonNode41.sh" }
                }.Execute();

                return result.State == ResultState.Success;
            }

            bool Step3()
            {
                // Step3 goes back to hvsan2 between the two Linux client rounds, so the order of
                // the steps matters here.
                var result = new TinHypervProvisionAction
                {
                    VmName = "evvevex_hvsan2",
                    GuestUser = "administrator",
                    GuestPassword = "Pass@word1!",
                    ScriptFiles = new[] { "TinHypervNode3-4.ps1" }
                }.Execute();

                return result.State == ResultState.Success;
            }

            bool Step4()
            {
                var result = new TinHypervProvisionAction
                {
                    VmName = "evvevex_linuxclient",
                    GuestUser = "root",
                    GuestPassword = "Pass@word1!",
                    ScriptFiles = new[] { "TinCommonNode42.sh", "TinCommonNode43-docker.sh", "TinCommonNode44-grafana.sh" }
                }.Execute();

                return result.State == ResultState.Success;
            }


            // The && operator short-circuits, so the steps run in order 1 to 4 and the first false
            // stops the rest. For example, if Step2 fails, Step3 and Step4 never run. No Details
            // message is set on failure.
            if (!(Step1() && Step2() && Step3() && Step4()))
                return OperationActionResult.ResultFailed;

            return OperationActionResult.ResultSuccessful;
        }
    }
}
