using System.IO;
using System.Linq;
using System.Reflection;
using EvveVex.SmartDeployment.Actions;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.TIN;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Engine.Model;

namespace EvveVex.SmartDeployment.Templates.Tin
{
    /// <summary>
    /// ESX variant of the trial template: checks for PowerCLI and installs it when missing, lists
    /// the datastores of the ESX host as inventory, and builds the four VMs on the selected
    /// datastore from the local image folders.
    /// </summary>
    public class TinEsxDeploymentTemplate : TinDeploymentTemplate<TinEsxDeploymentConfiguration>
    {
        /// <summary>
        /// PowerCLI is looked up and installed on the machine the template runs on.
        /// </summary>
        private const string LocalHost = "localhost";

        public override string[] Meta => ApplyFragments(Resources.TinEsxDeployment);

        /// <summary>
        /// Runs the base checks first, then adds the PowerCLI check under the same action key.
        /// </summary>
        protected override void SetValidateEnvironment(string actionKey)
        {
            base.SetValidateEnvironment(actionKey);
            SetPowerCli($"{actionKey}{ActionSeparator}PowerCli");
        }

        protected override void SetPrepareEnvironment(string actionKey)
        {
            base.SetPrepareEnvironment(actionKey);
            SetInstallPowerCli($"{actionKey}{ActionSeparator}InstallPowerCli");
        }

        /// <summary>
        /// Registers the PowerCLI check; its outcome is recorded in Configuration.IsPowerCliInstalled,
        /// which InstallPowerCli reads later.
        /// </summary>
        protected virtual void SetPowerCli(string actionKey)
        {
            SetMethod(actionKey, (parent, e) => ValidatePowerCli(parent));
        }

        /// <summary>
        /// PowerCLI counts as installed only in MinPowerCliVersion or later. A missing or older
        /// PowerCLI does not fail the check when an installer is configured, since the prepare step
        /// installs it; without an installer it fails.
        /// </summary>
        protected virtual OperationActionResult ValidatePowerCli(OperationAction parent)
        {
            var result = new ProductPrerequisite
            {
                ComputerName = LocalHost,
                MsiPackageUpgradeCode = Configuration.PowerCliUpgradeCode
            }.Execute();

            Configuration.DetectedPowerCliVersion = result.State == ResultState.Success ? result.DetectedVersion : null;
            Configuration.IsPowerCliInstalled = Configuration.DetectedPowerCliVersion != null
                && Configuration.DetectedPowerCliVersion >= Configuration.MinPowerCliVersion;

            if (Configuration.IsPowerCliInstalled)
            {
                parent.Details = $"PowerCLI {Configuration.DetectedPowerCliVersion} is installed.";
                return OperationActionResult.Success;
            }

            if (string.IsNullOrWhiteSpace(Configuration.PowerCliInstallerPath))
            {
                parent.Details = $"PowerCLI {Configuration.MinPowerCliVersion} or later is required.";
                return OperationActionResult.Failed;
            }

            parent.Details = $"PowerCLI {Configuration.MinPowerCliVersion} will be installed.";
            return OperationActionResult.Success;
        }

        /// <summary>
        /// Registers the step that installs PowerCLI when the validate step did not find it.
        /// </summary>
        protected virtual void SetInstallPowerCli(string actionKey)
        {
            SetMethod(actionKey, (parent, e) => InstallPowerCli(parent));
        }

        /// <summary>
        /// Returns optional when PowerCLI is already present; otherwise installs the configured
        /// package for all users and marks PowerCLI installed.
        /// </summary>
        protected virtual OperationActionResult InstallPowerCli(OperationAction parent)
        {
            if (Configuration.IsPowerCliInstalled)
                return OperationActionResult.ResultOptional;

            var result = new InstallMsiPackageInstallAction
            {
                ComputerName = LocalHost,
                MsiPackage = Configuration.PowerCliInstallerPath,
                AllUsers = true
            }.Execute();

            if (result.State == ResultState.Success)
                Configuration.IsPowerCliInstalled = true;

            return FromResultState(result.State);
        }

        protected override void SetConnect(string actionKey)
        {
            SetMethod(actionKey, (parent, e) => Connect(parent));
        }

        /// <summary>
        /// Probes the ESX host with the configured connection; only a failure sets a detail
        /// message, and the action's own state is passed through.
        /// </summary>
        protected virtual OperationActionResult Connect(OperationAction parent)
        {
            var result = new TinEsxGetVmHostAction
            {
                ComputerName = Configuration.EsxConnection.Host,
                Credential = Configuration.EsxConnection.Credential
            }.Execute();

            if (result.State != ResultState.Success)
            {
                parent.Details = $"Unable to connect to ESX host {Configuration.EsxConnection.Host}";
            }

            return FromResultState(result.State);
        }

        /// <summary>
        /// Query for the datastores of the ESX host; sizes arrive in bytes and are kept in GB.
        /// </summary>
        protected override OperationActionResult QueryInventory(OperationAction parent)
        {
            var result = new TinEsxGetDatastoreAction
            {
                ComputerName = Configuration.EsxConnection.Host,
                Credential = Configuration.EsxConnection.Credential
            }.Execute();

            // Null entries are dropped, as for the Hyper-V switches.
            Configuration.InventoryItems = result.Datastores.Where(d => d != null).Select(d => new TinEsxDatastore
            {
                Id = d.Id,
                Name = d.Name,
                FreeSpace = d.FreeSpace / 1024 / 1024 / 1024,
                Capacity = d.Capacity / 1024 / 1024 / 1024
            }).ToArray();

            if (Configuration.InventoryItems.Length == 0)
            {
                parent.Details = "No datastores found.";
                return OperationActionResult.ResultFailed;
            }

            return OperationActionResult.ResultSuccessful;
        }

        /// <summary>
        /// The disk step is registered under a fixed Deploy key, not under actionKey, so it must
        /// match the Deploy RunBatch entries in the template metadata.
        /// </summary>
        protected override void SetDeployHvSan1(string actionKey)
        {
            base.SetDeployHvSan1(actionKey);
            SetMethod($"Deploy{ActionSeparator}RunBatch{ActionSeparator}AddDiskToHvSan1", AddDiskToHvSan1);
        }

        protected override void SetDeployHvSan2(string actionKey)
        {
            base.SetDeployHvSan2(actionKey);
            SetMethod($"Deploy{ActionSeparator}RunBatch{ActionSeparator}AddDiskToHvSan2", AddDiskToHvSan2);
        }

        /// <summary>
        /// Uploads the image in images\&lt;subfolder&gt; beside the executing assembly to the selected
        /// datastore as VM &lt;vmName&gt; and registers it on the ESX host; the action's state is
        /// passed through.
        /// </summary>
        private OperationActionResult DeployEsxVm(string vmName,
            string imagesSubfolder = "win",
            int memoryMb = 3000,
            string guestUser = "administrator")
        {
            var root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
            var srcPath = Path.Combine(root, $"images\\{imagesSubfolder}\\");

            var result = new TinEsxDeployAction
            {
                ComputerName = Configuration.EsxConnection.Host,
                Credential = Configuration.EsxConnection.Credential,
                SrcPath = srcPath,
                DatastoreName = Configuration.SelectedInventoryItem.Name,
                VmName = vmName,
                GuestUser = guestUser,
                GuestPassword = "Pass@word1!",
                MemoryMb = memoryMb
            }.Execute();

            return FromResultState(result.State);
        }

        /// <summary>
        /// Adds one 10 GiB disk (10 × 1024³ bytes) to hvsan1 on the selected datastore.
        /// </summary>
        protected virtual OperationActionResult AddDiskToHvSan1(OperationAction parent)
        {
            return AddDisk("hvsan1");
        }

        /// <summary>
        /// Same 10 GiB disk for hvsan2.
        /// </summary>
        protected virtual OperationActionResult AddDiskToHvSan2(OperationAction parent)
        {
            return AddDisk("hvsan2");
        }

        private OperationActionResult AddDisk(string vmName)
        {
            var result = new TinEsxAddDiskAction
            {
                ComputerName = Configuration.EsxConnection.Host,
                Credential = Configuration.EsxConnection.Credential,
                DatastoreName = Configuration.SelectedInventoryItem.Name,
                VmName = vmName,
                Size = 10ul * 1024 * 1024 * 1024
            }.Execute();

            return FromResultState(result.State);
        }

        protected override OperationActionResult DeployHvSan1(OperationAction parent)
        {
            return DeployEsxVm("hvsan1");
        }

        protected override OperationActionResult DeployHvSan2(OperationAction parent)
        {
            return DeployEsxVm("hvsan2");
        }

        protected override OperationActionResult DeployWinClient(OperationAction parent)
        {
            return DeployEsxVm("winclient");
        }

        /// <summary>
        /// Linux client uses the linux image folder, 1000 MB memory and root as guest user.
        /// </summary>
        protected override OperationActionResult DeployLinuxClient(OperationAction parent)
        {
            return DeployEsxVm("linuxclient", "linux", 1000, "root");
        }

        protected override OperationActionResult PrepareHostFile(OperationAction parent)
        {
            var result = new TinEsxPrepareHostFileAction
            {
                ComputerName = Configuration.EsxConnection.Host,
                Credential = Configuration.EsxConnection.Credential
            }.Execute();
            return FromResultState(result.State);
        }

        /// <summary>
        /// Runs the scripts in the guest of the VM through the ESX host; true when they succeed.
        /// </summary>
        private bool Provision(string vmName, string guestUser, params string[] scriptFiles)
        {
            var result = new TinEsxProvisionAction
            {
                ComputerName = Configuration.EsxConnection.Host,
                Credential = Configuration.EsxConnection.Credential,
                VmName = vmName,
                GuestUser = guestUser,
                GuestPassword = "Pass@word1!",
                ScriptFiles = scriptFiles
            }.Execute();

            return result.State == ResultState.Success;
        }

        protected override OperationActionResult RunProvision1(OperationAction parent)
        {
            return Provision("evvevex_hvsan1", "administrator", "TinCommonWriteHosts.ps1", "TinCommonEachNode.ps1")
                ? OperationActionResult.ResultSuccessful
                : OperationActionResult.ResultFailed;
        }

        /// <summary>
        /// Only hvsan2 runs the group and pool scripts, so it must run after hvsan1 has been
        /// provisioned.
        /// </summary>
        protected override OperationActionResult RunProvision2(OperationAction parent)
        {
            return Provision("evvevex_hvsan2", "administrator", "TinCommonWriteHosts.ps1", "TinCommonEachNode.ps1", "TinCommonCreateGroup.ps1", "TinCommonCreatePoolsDisks.ps1")
                ? OperationActionResult.ResultSuccessful
                : OperationActionResult.ResultFailed;
        }

        protected override OperationActionResult RunProvision3(OperationAction parent)
        {
            return Provision("evvevex_winclient", "administrator", "TinCommonWriteHosts.ps1", "TinCommonNode3.ps1", "TinCommonNode3sm.ps1")
                ? OperationActionResult.ResultSuccessful
                : OperationActionResult.ResultFailed;
        }

        /// <summary>
        /// The Linux client gets its scripts in two batches; the steps run in order and stop at
        /// the first failure.
        /// </summary>
        protected override OperationActionResult RunProvision4(OperationAction parent)
        {
            var succeeded = Provision("evvevex_linuxclient", "root", "TinCommonWriteHosts.sh", "TinCommonNode41.sh")
                && Provision("evvevex_linuxclient", "root", "TinCommonNode42.sh", "TinCommonNode43-docker.sh", "TinCommonNode44-grafana.sh");

            return succeeded ? OperationActionResult.ResultSuccessful : OperationActionResult.ResultFailed;
        }
    }
}
