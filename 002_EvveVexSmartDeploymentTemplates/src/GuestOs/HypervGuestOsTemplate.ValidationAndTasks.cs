/*
 * Registers validation, prerequisite, build and deployment delegates under action keys through
 * SetMethod, each returning SUCCESS, FAILED or UNSELECTED and putting any failure message into the
 * parent action's details. The host checks run against every entry in Configuration.Hypervisors,
 * and several delegates write results back into Configuration for later steps: installer versions,
 * PendingReboots, the per-host Tasks array and a defaulted hypervisor TempDirectory.
 * SetCreateTasks reads PendingReboots, so the pending-reboot check has to run before it for
 * InitialRebootRequired to be set. SetBuild runs BuildWorkflow and then binds per-node delegates
 * to the children of the nodes tagged for hypervisors, clients and SMP nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using EvveVex.SmartDeployment.Actions;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Common;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.GuestOs;
using EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate;
using EvveVex.SmartDeployment.Templates.SMP;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public abstract partial class HypervGuestOsTemplate<T> : GuestOsTemplate<T, HypervXmlConfigurationTemplate>
        where T : HypervGuestOsConfiguration<T>, new()
    {
        #region Validation

        /// <summary>
        /// With MPIO disabled the check is skipped as UNSELECTED; otherwise it fails at the first
        /// hypervisor whose connection host RemoteAction reports as local, so the deployment must
        /// target remote hosts only.
        /// </summary>
        protected virtual void SetValidateLocalDeployment(string actionKey)
        {
            SetMethod(actionKey, delegate(OperationAction parent, ActionResultArguments e)
            {
                if (!Configuration.EnableMpio)
                    return OperationActionResult.UNSELECTED;

                foreach (var hypervisor in Configuration.Hypervisors.Cast<HypervHostConfiguration>())
                {
                    if (RemoteAction<IRemoteActionResult>.IsLocal(hypervisor.Connection.Host))
                    {
                        parent.Details = GuestOsResources.LocalDeploymentProhibited;
                        return OperationActionResult.FAILED;
                    }
                }

                return OperationActionResult.SUCCESS;
            });
        }

        /// <summary>
        /// Queries each host's CPU count through CpuPrerequisite and fails at the first host that
        /// cannot hold the requested count at a 2:1 overcommit, so later hosts are not checked.
        /// </summary>
        protected virtual void SetValidateHostCpuCount(string actionKey)
        {
            SetMethod(actionKey, delegate(OperationAction parent, ActionResultArguments e)
            {
                foreach (var hypervisor in Configuration.Hypervisors.Cast<HypervHostConfiguration>())
                {
                    var prereq = new CpuPrerequisite
                    {
                        ComputerName = hypervisor.Connection.Host,
                        Credential = hypervisor.Connection.Credential,
                        CpuCount = Configuration.CpuCount
                    };

                    // Only ActualCpuCount is used from the result; the pass or fail decision is
                    // made by the comparison below, e.g. a host reporting 8 CPUs accepts up to 16
                    // virtual CPUs and fails at 17.
                    var result = prereq.Execute();

                    // CPU overcommit ratio is 2 to 1 (50% utilization ).
                    if (Configuration.CpuCount > result.ActualCpuCount * 2L)
                    {
                        parent.Details.Text = string.Format(GuestOsResources.VmConfigInsufficientCpu, hypervisor.Name);
                        return OperationActionResult.FAILED;
                    }
                }

                return OperationActionResult.SUCCESS;
            });
        }

        /// <summary>
        /// Fails at the first host whose physical RAM, less a 2 GiB reserve, is smaller than the
        /// VM's memory; the decision uses ActualRamSize rather than the prerequisite's own state.
        /// </summary>
        protected virtual void SetValidateHostRamSize(string actionKey)
        {
            SetMethod(actionKey, delegate(OperationAction parent, ActionResultArguments e)
            {
                // VM memory in bytes
                var requiredMemory = Configuration.RamSizeMb * 1024M * 1024M;

                foreach (var hypervisor in Configuration.Hypervisors.Cast<HypervHostConfiguration>())
                {
                    var prereq = new RamPrerequisite
                    {
                        ComputerName = hypervisor.Connection.Host,
                        Credential = hypervisor.Connection.Credential,
                        RamSize = requiredMemory
                    };

                    // Example: RamSizeMb 4096 gives 4,294,967,296 bytes; a host reporting 16 GiB
                    // leaves 14 GiB usable, so that VM fits, while a 6 GiB host leaves 4 GiB and
                    // still fits exactly, since only a strictly larger requirement fails.
                    var result = prereq.Execute();

                    // RAM overcommit ratio is 1 to 1 * 2GB reservation (i.e. host is left with 2GB of unsused RAM after))
                    var maxSupportedMemory = result.ActualRamSize - (1024M * 1024 * 1024 * 2);

                    if (requiredMemory > maxSupportedMemory)
                    {
                        parent.Details.Text = string.Format(GuestOsResources.VmConfigInsufficientRam, hypervisor.Name);
                        return OperationActionResult.FAILED;
                    }
                }

                return OperationActionResult.SUCCESS;
            });
        }

        /// <summary>
        /// Requires free space for the full virtual disk, a copy of the sysprep ISO and 1 GiB of
        /// headroom on the drive holding each host's VM directory. The ISO is measured on the local
        /// file system, so FileInfo.Length throws if the file is missing.
        /// </summary>
        protected virtual void SetValidateHostDiskSize(string actionKey)
        {
            SetMethod(actionKey, delegate(OperationAction parent, ActionResultArguments e)
            {
                // compute required VM disk space in bytes + some overhead
                var isoFile = new System.IO.FileInfo(Configuration.SysprepIsoPath);
                // Example: a 40 GiB DiskMaxSizeBytes plus a 5 GiB ISO gives 46 GiB required; the 1
                // GiB term is 1,073,741,824, which fits in int before being added to the ulong
                // sum.
                var requiredDiskSpace = Configuration.DiskMaxSizeBytes + (ulong)isoFile.Length + 1 * 1024 * 1024 * 1024;

                foreach (var hypervisor in Configuration.Hypervisors.Cast<HypervHostConfiguration>())
                {
                    // The inventory entry is needed here only for DefaultVirtualHardDiskPath, used
                    // when the configuration leaves the VM directory blank.
                    var hyperv = Configuration.Inventory.GetItem<HypervHost>(hypervisor.Id);

                    // VM path not specified defaults to Hyper-V default
                    var path = string.IsNullOrWhiteSpace(hypervisor.VirtualMachineDirectory)
                        ? hyperv.DefaultVirtualHardDiskPath
                        : hypervisor.VirtualMachineDirectory;

                    // Reduces the path to a bare drive name for the remote free-space query, e.g.
                    // "D:\VMs" becomes "D:" via GetPathRoot's "D:\"; the null-conditional yields
                    // null when GetPathRoot returns null.
                    path = System.IO.Path.GetPathRoot(path)?.Replace("\\", "").Trim();

                    var prereq = new DiskFreeSpacePrerequisite
                    {
                        ComputerName = hypervisor.Connection.Host,
                        Credential = hypervisor.Connection.Credential,
                        Disk = path,
                        FreeSpace = requiredDiskSpace
                    };

                    // Only an UNSUCCESSFUL state fails the check; any other state counts as enough
                    // space.
                    if (prereq.Execute().State == ResultState.UNSUCCESSFUL)
                    {
                        parent.Details.Text = string.Format(GuestOsResources.VmConfigInsufficientStorage, hypervisor.Name);
                        return OperationActionResult.FAILED;
                    }
                }

                return OperationActionResult.SUCCESS;
            });
        }

        #endregion


        #region Prerequisites

        /// <summary>
        /// Confirms the SMP MSI is the expected product by comparing its UpgradeCode with
        /// SmpProviderInfo.MsiPackageUpgradeCode, then records its ProductVersion in Configuration
        /// for later steps.
        /// </summary>
        protected virtual void SetValidateSmpInstaller(string actionKey)
        {
            SetMethod(actionKey, delegate(OperationAction parent, ActionResultArguments e)
            {
                var getMsiPropertiesInstallResult = new GetMsiPropertiesInstallAction
                {
                    MsiPackage = Configuration.SmpInstallerPath
                }.Execute();

                Guid? msiGuid = null;
                Guid guid;

                // A missing UpgradeCode property or one that does not parse as a Guid leaves
                // msiGuid null, which fails below the same way as a mismatching code.
                if (getMsiPropertiesInstallResult.Properties
                    .ContainsKey("UpgradeCode") &&
                    Guid.TryParse((string)getMsiPropertiesInstallResult.Properties["UpgradeCode"], out guid))
                {
                    msiGuid = guid;
                }

                if (!msiGuid.HasValue || msiGuid != SmpProviderInfo.MsiPackageUpgradeCode)
                {
                    parent.Details.Text = $"{Resources.InvalidMsiPackage}";
                    return OperationActionResult.FAILED;
                }

                Configuration.SmpInstallerVersion = Version.Parse((string)getMsiPropertiesInstallResult.Properties["ProductVersion"]);
                return OperationActionResult.SUCCESS;
            });
        }

        /// <summary>
        /// Only runs with MPIO enabled; asks ProductVersionInstallAction for the WIK installer's
        /// version against the install folder under Program Files and stores it in Configuration.
        /// </summary>
        protected virtual void SetValidateWikInstaller(string actionKey)
        {
            SetMethod(actionKey, delegate(OperationAction parent, ActionResultArguments e)
            {
                if (!Configuration.EnableMpio)
                    return OperationActionResult.UNSELECTED;

                try
                {
                    Configuration.WikInstallerVersion = new ProductVersionInstallAction
                    {
                        Installer = Configuration.WikInstallerPath,
                        InstallPath = System.IO.Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "EvveVex",
                            "Host Integration Kit")
                    }.Execute().Version;
                }
                catch (Exception ex)
                {
                    parent.Details.Text = string.Format(Resources.UnknownBuildMessage, ex.Message);
                    return OperationActionResult.FAILED;
                }

                return OperationActionResult.SUCCESS;
            });
        }

        /// <summary>
        /// Treats a VM name as already taken if it answers a ping within 500 ms, so success of the
        /// ping is what marks a name invalid. Every hypervisor entry is tried before failing, and
        /// all taken names are reported together.
        /// </summary>
        protected virtual void SetPingVmNames(string actionKey)
        {
            SetMethod(actionKey, delegate(OperationAction parent, ActionResultArguments e)
            {
                var invalidVmNames = new List<string>();

                // ComputerName here is the name the new VM will get; SetCreateTasks uses it as
                // both VirtualMachineName and ComputerName.
                foreach (var vm in Configuration.Hypervisors)
                {
                    var ping = new PingInstallAction
                    {
                        HostNameOrAddress = vm.ComputerName,
                        PingTimeout = 500
                    };

                    if (ping.Execute().State == ResultState.SUCCESSFUL)
                        invalidVmNames.Add(vm.ComputerName);
                }

                if (invalidVmNames.Count > 0)
                {
                    parent.Details.Text = string.Format(GuestOsResources.HostConfigInvalidVmNamePing,
                        string.Join(", ", invalidVmNames));
                    return OperationActionResult.FAILED;
                }

                return OperationActionResult.SUCCESS;
            });
        }

        /// <summary>
        /// Same collect-then-report pattern as the ping check, but a name that resolves in DNS is
        /// counted as taken; SkipNslookupValidation turns the check into UNSELECTED.
        /// </summary>
        protected virtual void SetNslookupVmNames(string actionKey)
        {
            SetMethod(actionKey, delegate(OperationAction parent, ActionResultArguments e)
            {
                if (Configuration.SkipNslookupValidation)
                    return OperationActionResult.UNSELECTED;

                var invalidVmNames = new List<string>();

                foreach (var vm in Configuration.Hypervisors)
                {
                    var nslookup = new DnsInstallAction
                    {
                        HostName = vm.ComputerName
                    };

                    if (nslookup.Execute().State == ResultState.SUCCESSFUL)
                        invalidVmNames.Add(vm.ComputerName);
                }

                if (invalidVmNames.Count > 0)
                {
                    parent.Details.Text = string.Format(GuestOsResources.HostConfigInvalidVmNameNslookup,
                        string.Join(", ", invalidVmNames));
                    return OperationActionResult.FAILED;
                }

                return OperationActionResult.SUCCESS;
            });
        }

        /// <summary>
        /// Queries every host's pending-reboot state in parallel, one task per host, and records
        /// the ids of hosts whose answer is anything other than FALSE.
        /// </summary>
        protected virtual void SetValidatePendingReboots(string actionKey)
        {
            SetMethod(actionKey, delegate(OperationAction parent, ActionResultArguments e)
            {
                var pendingReboots = new List<string>();
                var checkActions = new List<Task>();

                foreach (var hypervisor in Configuration.Hypervisors.Cast<HypervHostConfiguration>())
                {
                    var config = hypervisor;
                    var connection = hypervisor.Connection;

                    checkActions.Add(Task.Factory.StartNew(() =>
                    {
                        var result = HostContext.GetHostPendingReboot(connection.Host, connection.Credential);

                        if (result != HostContext.PendingRebootResponse.FALSE)
                        {
                            LogPendingReboot(config.Id, result);

                            // The list is shared by all the tasks and List<T> is not thread-safe,
                            // so additions are serialized under its own lock.
                            lock (pendingReboots)
                            {
                                pendingReboots.Add(config.Id);
                            }
                        }
                    }));
                }

                // Blocks until every query finishes; an exception thrown inside a task surfaces
                // here as an AggregateException. The order of ids in the list follows completion
                // order, not configuration order.
                Task.WaitAll(checkActions.ToArray());

                // Stored even when the check passes, because SetCreateTasks uses it to mark hosts
                // that need an initial reboot.
                Configuration.PendingReboots = pendingReboots.ToArray();

                // Pending reboots only fail validation without MPIO; with MPIO enabled they are
                // left for the deployment tasks to handle.
                if (Configuration.PendingReboots.Any() && !Configuration.EnableMpio)
                {
                    parent.Details = string.Format(Resources.PendingRebootDetected, string.Join(",", Configuration.PendingReboots));
                    return OperationActionResult.FAILED;
                }

                return OperationActionResult.SUCCESS;
            });
        }

        #endregion


        #region Build

        /// <summary>
        /// Binds the shared BuildNetworkConfigurationMethod delegate to the given key.
        /// </summary>
        protected virtual void SetBuildNetworkConfiguration(string actionKey)
        {
            SetMethod(actionKey, BuildNetworkConfigurationMethod);
        }

        #endregion


        #region Create

        /// <summary>
        /// Builds one HypervDeploymentTask per hypervisor, in configuration order, with ids
        /// "task-0", "task-1", and so on, and replaces Configuration.Tasks with the result.
        /// </summary>
        protected virtual void SetCreateTasks(string actionKey)
        {
            SetMethod(actionKey, delegate(OperationAction parent, ActionResultArguments e)
            {
                // Create list of tasks
                var tasks = new List<DeploymentTask>();

                var mgmtNetworks = Configuration.Networks.Where(n => n.NetworkType == NetworkType.Management).ToArray();
                // Prefers the first management network with a static address and falls back to the
                // first management network; with no management network at all the index throws.
                var mgmtNet = mgmtNetworks.FirstOrDefault(n => !n.UseDhcp) ?? mgmtNetworks[0];

                int i = 0;

                foreach (var hypervisor in Configuration.Hypervisors.Cast<HypervHostConfiguration>())
                {
                    var hyperv = Configuration.Inventory.GetItem<HypervHost>(hypervisor.Id);

                    var task = new HypervDeploymentTask
                    {
                        Id = string.Format("task-{0}", i),
                        HypervisorId = hyperv.Id,
                        HostConnection = hypervisor.Connection,
                        VirtualMachineName = hypervisor.ComputerName,
                        ComputerName = hypervisor.ComputerName,
                        EnableHyperv = false,
                        EnableClustering = false,
                        InitialRebootRequired = Configuration.PendingReboots?.Contains(hypervisor.Id) ?? false
                    };

                    // First throws InvalidOperationException if no virtual port links this
                    // hypervisor to the chosen management network.
                    var mgmtPort = Configuration.VirtualPorts.First(p =>
                        p.HypervisorId.Equals(hyperv.Id) && p.NetworkName.Equals(mgmtNet.Name));

                    task.ManagementPortId = mgmtPort.Id;
                    // On DHCP the VM is reached by its computer name, otherwise by the port's
                    // static IP, using the administrator credentials from the configuration.
                    task.VirtualMachineConnection = new StorableConnectionData
                    {
                        Host = mgmtNet.UseDhcp ? task.ComputerName : mgmtPort.IpAddress.ToString(),
                        Credential =
                            new NetworkCredential(Configuration.AdministratorName, Configuration.AdministratorPassword)
                    };

                    // The local staging folder sits under the process's current directory, e.g.
                    // ".\task-0" resolved to a full path, and holds the generated
                    // Autounattend.iso.
                    task.TempDirectory = System.IO.Path.GetFullPath(@".\" + task.Id);
                    task.TempAutounattendIsoPath = System.IO.Path.Combine(task.TempDirectory, "Autounattend.iso");

                    var vhdx = task.VirtualMachineName + ".vhdx";

                    // Example: VM directory "D:\VMs" and VM "vm1" give DataRoot "D:\VMs\vm1" and
                    // disk "D:\VMs\vm1\Virtual Hard Disks\vm1.vhdx"; without a VM directory the
                    // disk goes straight into the host's default VHD path and DataRoot is not set.
                    if (!string.IsNullOrWhiteSpace(hypervisor.VirtualMachineDirectory))
                    {
                        task.DataRoot = System.IO.Path.Combine(hypervisor.VirtualMachineDirectory, task.VirtualMachineName);
                        task.SystemVhdPath = System.IO.Path.Combine(task.DataRoot, "Virtual Hard Disks", vhdx);
                    }
                    else
                    {
                        task.SystemVhdPath = System.IO.Path.Combine(@hyperv.DefaultVirtualHardDiskPath, vhdx);
                    }

                    // Remote ISO to host specified temp directory to avoid having to set LocalAccountTokenFilterPolicy 

                    if (string.IsNullOrWhiteSpace(hypervisor.TempDirectory))
                    {
                        // Writes the defaulted temp directory back into the hypervisor
                        // configuration, so later steps see the VM directory or the default VHD
                        // path there.
                        hypervisor.TempDirectory = !string.IsNullOrWhiteSpace(hypervisor.VirtualMachineDirectory)
                            ? hypervisor.VirtualMachineDirectory
                            : hyperv.DefaultVirtualHardDiskPath;
                    }

                    // Remote ISO paths keep only the local file name, e.g. "C:\isos\sysprep.iso"
                    // becomes "<TempDirectory>\sysprep.iso", and the answer file becomes
                    // "<TempDirectory>\Autounattend.iso".
                    task.SysprepIsoPath = System.IO.Path.Combine(hypervisor.TempDirectory,
                        System.IO.Path.GetFileName(Configuration.SysprepIsoPath));
                    task.AutounattendIsoPath = System.IO.Path.Combine(hypervisor.TempDirectory,
                        System.IO.Path.GetFileName(task.TempAutounattendIsoPath));

                    // With MPIO enabled a blank WikInstallerPath throws instead of returning
                    // FAILED, aborting the whole delegate.
                    if (Configuration.EnableMpio)
                    {
                        if (string.IsNullOrWhiteSpace(Configuration.WikInstallerPath))
                            throw new Exception(Resources.InvalidPathMessage);

                        task.WikInstallerPath = System.IO.Path.Combine(hypervisor.TempDirectory,
                            System.IO.Path.GetFileName(Configuration.WikInstallerPath));
                    }

                    tasks.Add(task);

                    ++i;
                }

                Configuration.Tasks = tasks.ToArray();

                return OperationActionResult.SUCCESS;
            });
        }

        /// <summary>
        /// BuildWorkflow runs first because SetDynamicMethods binds to whatever children the tagged
        /// action nodes have at the time it runs.
        /// </summary>
        protected virtual void SetBuild(string actionKey)
        {
            SetMethod(actionKey, delegate(OperationAction parent, ActionResultArguments e)
            {
                BuildWorkflow();
                SetDynamicMethods();

                return OperationActionResult.SUCCESS;
            });
        }

        #endregion

        #region Deploy

        protected virtual void SetDeploy()
        {
            SetDeploy("Deploy");
        }

        /// <summary>
        /// The key is not used; binding goes by the Hypervisors tag, delegating to the same
        /// per-node binding as SetDynamicMethods.
        /// </summary>
        protected virtual void SetDeploy(string actionKey)
        {
            SetHypervisorsMethods();
        }

        #endregion

        #region Configure HVSAN

        protected virtual void SetConfigureHvsan()
        {
            SetConfigureHvsan("ConfigureHvsan");
        }

        /// <summary>
        /// Sub-action keys are the parent key joined with '^', e.g.
        /// "ConfigureHvsan^Ports^SetPortNames"; client and SMP node delegates are bound by tag
        /// rather than by key.
        /// </summary>
        protected virtual void SetConfigureHvsan(string actionKey)
        {
            SetHvsanConnect(actionKey + "^Connect");

            SetCreateServerGroup(actionKey + "^CreateServerGroup");

            SetRecoverySpeed(actionKey + "^SetRecoverySpeed");

            SetWaitPorts(actionKey + "^Ports^WaitPorts");

            SetPortNames(actionKey + "^Ports^SetPortNames");

            SetPortIqn(actionKey + "^Ports^SetPortIqn");

            SetPortRoles(actionKey + "^Ports^SetPortRoles");

            SetClientsMethods();

            SetSmpNodesMethods();

            SetWriteTmyLog(actionKey + "^TmyLog^WriteTmyLog");
        }

        #endregion


        #region Dynamic methods

        /// <summary>
        /// Binds per-node delegates for the three tagged groups; each lookup uses First, which
        /// throws if no action node carries the tag.
        /// </summary>
        protected virtual void SetDynamicMethods()
        {
            SetHypervisorsMethods();
            SetClientsMethods();
            SetSmpNodesMethods();
        }

        protected virtual void SetHypervisorsMethods()
        {
            // Each child of the node tagged HypervisorsTag gets its own delegates from
            // SetHypervisorMethods.
            foreach (var node in Actions.AllNodes.First(s => HypervisorsTag.Equals(s.Data.Tag)).Children)
            {
                SetHypervisorMethods(node);
            }
        }

        protected virtual void SetClientsMethods()
        {
            foreach (var node in Actions.AllNodes.First(s => ClientsTag.Equals(s.Data.Tag)).Children)
            {
                SetClientMethods(node);
            }
        }

        protected virtual void SetSmpNodesMethods()
        {
            foreach (var node in Actions.AllNodes.First(s => SmpNodesTag.Equals(s.Data.Tag)).Children)
            {
                SetSmpNodeMethods(node);
            }
        }

        #endregion
    }
}
