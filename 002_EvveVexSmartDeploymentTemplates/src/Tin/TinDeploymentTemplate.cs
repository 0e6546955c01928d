using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EvveVex.SmartDeployment.Actions;
using EvveVex.SmartDeployment.Actions.TIN;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs;
using EvveVex.SmartDeployment.Templates.Helpers;

namespace EvveVex.SmartDeployment.Templates.Tin
{
    /// <summary>
    /// Represents a template that is used for TIN deployment.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class TinDeploymentTemplate<T> : ActionTemplate<T> where T : TinDeploymentConfiguration<T>, new()
    {
        #region Methods

        /// <inheritdoc />
        public override void SetMethods()
        {
            // The four groups are registered in this order, and each step key is built from its
            // group key plus a "^" suffix, so overriding a group keeps the keys of its siblings.
            SetValidateEnvironment();
            SetPrepareEnvironment();
            SetQueryData();
            SetDeploy();
        }

        #region ValidateEnvironment

        /// <summary>
        /// Sets the validate environment action steps.
        /// </summary>
        protected virtual void SetValidateEnvironment()
        {
            SetValidateEnvironment("ValidateEnvironment");
        }

        /// <summary>
        /// Sets the validate environment action steps and its key.
        /// </summary>
        /// <param name="actionKey">The validate environment step action key.</param>
        protected virtual void SetValidateEnvironment(string actionKey)
        {
            // Each key nests under the group key, so "ValidateEnvironment" gives
            // "ValidateEnvironment^OsVersion" and so on.
            SetOsVersion($"{actionKey}^OsVersion");
            SetFreeSpace($"{actionKey}^FreeSpace");
            SetPowerShell($"{actionKey}^PowerShell");
            SetExtractScripts($"{actionKey}^ExtractScripts");
            SetFreeRam($"{actionKey}^FreeRam");
        }

        #endregion

        #region PrepareEnvironment

        /// <summary>
        /// Sets the prepare environment action key.
        /// </summary>
        protected virtual void SetPrepareEnvironment()
        {
            SetPrepareEnvironment("PrepareEnvironment");
        }

        /// <summary>
        /// Sets the prepare environment action steps and its key.
        /// </summary>
        /// <param name="actionKey">The prepare environment step action key.</param>
        protected virtual void SetPrepareEnvironment(string actionKey)
        {

        }

        #endregion

        #region QueryData

        /// <summary>
        /// Sets the query data action key.
        /// </summary>
        protected virtual void SetQueryData()
        {
            SetQueryData("QueryData");
        }

        /// <summary>
        /// Sets the query data action steps and its key.
        /// </summary>
        /// <param name="actionKey">The query data step action key.</param>
        protected virtual void SetQueryData(string actionKey)
        {
            // Connect is registered before the inventory query, because listing the storage needs
            // the host connection.
            SetConnect($"{actionKey}^Connect");
            SetQueryInventory($"{actionKey}^QueryInventory");
        }

        /// <summary>
        /// Sets the connect action method.
        /// </summary>
        /// <param name="actionKey">The action key for the connect action.</param>
        protected abstract void SetConnect(string actionKey);

        /// <summary>
        /// Sets the query inventory step method and the action key.
        /// </summary>
        /// <param name="actionKey">The query data step action key.</param>
        protected virtual void SetQueryInventory(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                return QueryInventory(parent);
            });
        }

        /// <summary>
        /// Queries the inventory.
        /// </summary>
        protected abstract OperationActionResult QueryInventory(OperationAction parent);

        #endregion

        #region Deploy

        /// <summary>
        /// Sets the deploy action key.
        /// </summary>
        protected virtual void SetDeploy()
        {
            SetDeploy("Deploy");
        }

        /// <summary>
        /// Sets the deploy action steps by action key.
        /// </summary>
        /// <param name="actionKey">The deploy action key.</param>
        protected virtual void SetDeploy(string actionKey)
        {
            SetRunBatch($"{actionKey}^RunBatch");
            SetRunProvision($"{actionKey}^RunProvision");
        }

        #region RunBatch

        /// <summary>
        /// Sets the run batch action steps by action key.
        /// </summary>
        /// <param name="actionKey">The run batch action key.</param>
        protected void SetRunBatch(string actionKey)
        {
            // The four numbered batches are registered before the host file step, and this method
            // is not virtual, so derived templates change single steps instead of the order.
            SetDeployHvSan1($"{actionKey}^Batch1");
            SetDeployHvSan2($"{actionKey}^Batch2");
            SetDeployWinClient($"{actionKey}^Batch3");
            SetDeployLinuxClient($"{actionKey}^Batch4");
            SetPrepareHostFile($"{actionKey}^PrepareHostFile");
        }

        /// <summary>
        /// Sets the deploy action steps by deploy action key.
        /// </summary>
        /// <param name="actionKey">The deploy action key.</param>
        protected virtual void SetDeployHvSan1(string actionKey)
        {
            SetMethod(actionKey, DeployHvSan1);
        }

        /// <summary>
        /// Sets the deploy action steps by deploy action key.
        /// </summary>
        /// <param name="actionKey">The deploy action key.</param>
        protected virtual void SetDeployHvSan2(string actionKey)
        {
            SetMethod(actionKey, DeployHvSan2);
        }

        /// <summary>
        /// Sets the deploy action steps by deploy action key.
        /// </summary>
        /// <param name="actionKey">The deploy action key.</param>
        protected virtual void SetDeployWinClient(string actionKey)
        {
            SetMethod(actionKey, DeployWinClient);
        }

        /// <summary>
        /// Sets the deploy action steps by deploy action key.
        /// </summary>
        /// <param name="actionKey">The deploy action key.</param>
        protected virtual void SetDeployLinuxClient(string actionKey)
        {
            SetMethod(actionKey, DeployLinuxClient);
        }

        /// <summary>
        /// Sets the deploy action steps by deploy action key.
        /// </summary>
        /// <param name="actionKey">The deploy action key.</param>
        protected virtual void SetPrepareHostFile(string actionKey)
        {
            SetMethod(actionKey, PrepareHostFile);
        }

        /// <summary>
        /// Configures the deploy step method.
        /// </summary>
        protected abstract OperationActionResult DeployHvSan1(OperationAction parent);

        /// <summary>
        /// Configures the deploy step method.
        /// </summary>
        protected abstract OperationActionResult DeployHvSan2(OperationAction parent);

        /// <summary>
        /// Configures the deploy step method.
        /// </summary>
        protected abstract OperationActionResult DeployWinClient(OperationAction parent);

        /// <summary>
        /// Configures the deploy step method.
        /// </summary>
        protected abstract OperationActionResult DeployLinuxClient(OperationAction parent);

        /// <summary>
        /// Configures the prepare host file step method.
        /// </summary>
        protected abstract OperationActionResult PrepareHostFile(OperationAction parent);

        #endregion        

        #region RunProvision

        /// <summary>
        /// Sets the run provision action steps by action key.
        /// </summary>
        /// <param name="actionKey">The run provision action key.</param>
        protected virtual void SetRunProvision(string actionKey)
        {
            // The provisioning steps are registered after the batches, in the order 1 to 4.
            SetRunProvision1($"{actionKey}^Provision1");
            SetRunProvision2($"{actionKey}^Provision2");
            SetRunProvision3($"{actionKey}^Provision3");
            SetRunProvision4($"{actionKey}^Provision4");
        }

        /// <summary>
        /// Sets the deploy action steps by deploy action key.
        /// </summary>
        /// <param name="actionKey">The deploy action key.</param>
        protected virtual void SetRunProvision1(string actionKey)
        {
            SetMethod(actionKey, RunProvision1);
        }

        /// <summary>
        /// Sets the deploy action steps by deploy action key.
        /// </summary>
        /// <param name="actionKey">The deploy action key.</param>
        protected virtual void SetRunProvision2(string actionKey)
        {
            SetMethod(actionKey, RunProvision2);
        }

        /// <summary>
        /// Sets the deploy action steps by deploy action key.
        /// </summary>
        /// <param name="actionKey">The deploy action key.</param>
        protected virtual void SetRunProvision3(string actionKey)
        {
            SetMethod(actionKey, RunProvision3);
        }

        /// <summary>
        /// Sets the deploy action steps by deploy action key.
        /// </summary>
        /// <param name="actionKey">The deploy action key.</param>
        protected virtual void SetRunProvision4(string actionKey)
        {
            SetMethod(actionKey, RunProvision4);
        }

        /// <summary>
        /// Configures the deploy step method.
        /// </summary>
        protected abstract OperationActionResult RunProvision1(OperationAction parent);

        /// <summary>
        /// Configures the deploy step method.
        /// </summary>
        protected abstract OperationActionResult RunProvision2(OperationAction parent);

        /// <summary>
        /// Configures the deploy step method.
        /// </summary>
        protected abstract OperationActionResult RunProvision3(OperationAction parent);

        /// <summary>
        /// Configures the deploy step method.
        /// </summary>
        protected abstract OperationActionResult RunProvision4(OperationAction parent);

        #endregion

        #endregion

        #region Validate Environment

        /// <summary>
        /// Sets the os version action by action key.
        /// </summary>
        /// <param name="actionKey">The action key.</param>
        protected virtual void SetOsVersion(string actionKey)
        {
            SetMethod(actionKey, parent =>
            {
                return ValidateOsVersion();
            });
        }

        /// <summary>
        /// Validates the OS version.
        /// </summary>
        protected virtual OperationActionResult ValidateOsVersion()
        {
            var windows12 = new FullVersion { Version = WindowsVersions.V2012R2 };
            var windows16 = new FullVersion { Version = WindowsVersions.V2016 };

            var prerequisite = new SystemVersionPrerequisite { Versions = new List<FullVersion> { windows12, windows16 } };
            var result       = prerequisite.Execute();

            // A failed check is still accepted when the actual major and minor version match 2012
            // R2 or 2016, for example a build that differs only below the minor number.
            if (result.State != Common.Entity.ResultState.Success &&
                prerequisite.Versions.Any(v => v.Version.Major == result.ActualVersion.Version.Major && v.Version.Minor == result.ActualVersion.Version.Minor))
            {
                // IsServer is only recorded on this fallback path, so a clean success leaves the
                // stored value unchanged.
                Configuration.IsServer = result.ActualVersion.IsServer;
                result.State           = Common.Entity.ResultState.Success;
            }

            // Any state other than success cancels the run instead of only failing this step.
            return result.State == Common.Entity.ResultState.Success ? OperationActionResult.Success : OperationActionResult.Cancelled;
        }

        /// <summary>
        /// Sets the sufficient disk space action by action key.
        /// </summary>
        /// <param name="actionKey">The action key.</param>
        protected virtual void SetFreeSpace(string actionKey)
        {
            SetMethod(actionKey, ValidateFreeSpace);
        }

        /// <summary>
        /// Validates the sufficient disk space.
        /// </summary>
        protected virtual OperationActionResult ValidateFreeSpace(OperationAction parent)
        {
            // The disk under check is the one that holds the running assembly, with backslashes
            // removed, so "C:\" becomes "C:".
            var disk       = Path.GetPathRoot(Path.GetFullPath(Assembly.GetExecutingAssembly().Location)).Replace(@"\", "").Trim();
            var prerequisite = new DiskFreeSpacePrerequisite { Disk = disk, FreeSpace = Configuration.RequiredDiskSize };
            var result = prerequisite.Execute();

            // Both sizes are shown in whole GiB, so 53687091200 bytes is displayed as 50.
            parent.Details = string.Format(TinResources.DiskSpacePrerequisite, disk, (result.ActualFreeSpace / 1024 / 1024 / 1024), (Configuration.RequiredDiskSize / 1024 / 1024 / 1024));
            return FromResultState(result.State);
        }

        /// <summary>
        /// Sets the powershell version action by action key.
        /// </summary>
        /// <param name="actionKey">The action key.</param>
        protected virtual void SetPowerShell(string actionKey)
        {
            SetMethod(actionKey, ValidatePowerShellVersion);
        }

        /// <summary>
        /// Validates the powershell version.
        /// </summary>
        protected virtual OperationActionResult ValidatePowerShellVersion(OperationAction parent)
        {
            var prerequisite = new ShellPrerequisite();
            var result       = prerequisite.Execute();

            // The details list every PowerShell version found, or a not-found message when the
            // list is empty.
            if (result.Versions.Count == 0)
                parent.Details = BaseOsResources.PowershellNotFound;
            else
                parent.Details = string.Format(BaseOsResources.PowershellPrerequisite, string.Join(", ", result.Versions));

            // Versions below 4 fail the step even if the prerequisite passed. An empty list also
            // counts as all below 4, so it fails too.
            if (result.Versions.All(version => version.Major < 4))
                result.State = Common.Entity.ResultState.Failed;

            return FromResultState(result.State);
        }

        /// <summary>
        /// Sets the extract scripts action by action key.
        /// </summary>
        /// <param name="actionKey">The action key.</param>
        protected virtual void SetExtractScripts(string actionKey)
        {
            SetMethod(actionKey, ExtractScripts);
        }

        /// <summary>
        /// Extracts scripts.
        /// </summary>
        protected virtual OperationActionResult ExtractScripts(OperationAction parent)
        {
            // The step reports success whatever the extraction does, unless Execute throws.
            var extractScriptsAction = new ExtractScriptsAction();
            extractScriptsAction.Execute();

            return OperationActionResult.Success;
        }

        /// <summary>
        /// Sets the free ram amount action by action key.
        /// </summary>
        /// <param name="actionKey">The action key.</param>
        protected virtual void SetFreeRam(string actionKey)
        {
            SetMethod(actionKey, ValidateRamAmount);
        }

        /// <summary>
        /// Validates the free ram amount.
        /// </summary>
        protected virtual OperationActionResult ValidateRamAmount(OperationAction parent)
        {
            // The required amount is 11 GiB, which is 11 × 1024³ = 11811160064 bytes.
            var prerequisite = new RamPrerequisite { RamSize = 11m * 1024 * 1024 * 1024 };
            var result       = prerequisite.Execute();
            // ActualRamSize is converted to GiB here. If it is a decimal it keeps its fraction, so
            // 10.9 counts as less than 11.
            var ramSize      = result.ActualRamSize / 1024 / 1024 / 1024;

            parent.Details = string.Format(BaseOsResources.RamPrerequisite, 11m, ramSize);

            // A failed prerequisite is still passed when the measured GiB reach 11, and in that
            // case the step succeeds. Otherwise the step fails.
            if (result.State == Common.Entity.ResultState.Success || 11 <= ramSize)
                return OperationActionResult.Success;
            else
                return OperationActionResult.Failed;
        }

        #endregion

        #endregion
    }
}
