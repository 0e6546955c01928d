/*
 * Registers the step handlers that set up a Proxmox guest VM, each under a key built from a parent
 * action's key. The steps upload the sysprep ISO and a plugin installer, reload the host network
 * configuration, create the VM, build, upload and mount an autounattend ISO, and check the iSCSI
 * pool storage. Each handler gets its deployment task from the parent through GetActionHostTask,
 * fills a Proxmox action from Configuration and task values, and runs it. For host operations that
 * return a task id, it then polls that id with ProxmoxQueryTaskStatus and throws if the wait
 * reports failure. The task's TempAutounattendIsoPath ties the create, upload and mount ISO
 * handlers together, so the file must exist locally before it is uploaded and be in storage before
 * it is mounted.
 */
using EvveVex.SmartDeployment.Actions.ProxmoxGuestOs;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.ProxmoxGuestOS.XmlTemplate;
using System;
using System.IO;
using System.Linq;
using Action = EvveVex.SmartDeployment.Engine.Model.Action;


namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS
{
    /// <summary>
    /// Virtual machine template.
    /// </summary>
    public abstract partial class ProxmoxGuestOsTemplate<T> : GuestOsTemplate<T, ProxmoxXmlConfigurationTemplate>
        where T : ProxmoxGuestOsConfiguration<T>, new()

    {
        
        /// <summary>
        /// Set Node methods.
        /// </summary>
        /// <param name="action"></param>
        protected virtual void SetHypervisorMethods(NTree<Action> action)
        {
            // Every step key is the parent's NameKey, then "^", then a step name; for a parent key
            // "Node1" the create step is registered as "Node1^CreateVirtualMachine".
            string actionKey = action.NameKey;

            SetUploadSysprepIso(actionKey + "^UploadSysprepIso");
            SetUploadPluginInstaller(actionKey + "^UploadPluginInstaller");
            SetReloadNetworkConfig(actionKey + "^ReloadNetworkConfig");
            SetCreateVirtualMachine(actionKey + "^CreateVirtualMachine");
            SetCreateAutounattendIso(actionKey + "^CreateAutounattendIso");
            SetUploadAutounattendIso(actionKey + "^UploadAutounattendIso");
            SetMountAutounattendIsoDisk(actionKey + "^MountAutounattendIsoDisk");
            SetValidateIscsiStorages(actionKey + "^ValidateIscsiStorages");
            SetAddStoragePhysicalDisks(actionKey + "^AddStoragePhysicalDisks");
            SetAddEthernetPorts(actionKey + "^AddEthernetPorts");
            SetStartVirtualMachine(actionKey + "^StartVirtualMachine");
            SetQueryEthernetPortResources(actionKey + "^QueryEthernetPortResources");
            SetTurnOffVirtualMachine(actionKey + "^TurnOffVirtualMachine");
            // The same start logic is registered a second time under the distinct key
            // StartVirtualMachine2, so it can be bound to a separate step that comes after
            // TurnOffVirtualMachine.
            SetStartVirtualMachine(actionKey + "^StartVirtualMachine2");
            SetWaitOsDeployment(actionKey + "^WaitOsDeployment");
            SetConnectVirtualMachine(actionKey + "^ConnectVirtualMachine");
            SetVmCurrentTimeZone(actionKey + "^SetVmCurrentTimeZone");
            SetQueryVirtualAdapters(actionKey + "^QueryVirtualAdapters");
            SetPinVmInitiatorName(actionKey + "^PinVmInitiatorName");
            SetPrepareGptDisks(actionKey + "^PrepareGptDisks");
            SetStopDcsxService(actionKey + "^StopDcsxService");
            SetDcsAdminPassword(actionKey + "^SetDcsAdminPassword");
            SetDcsxReboot(actionKey + "^DcsxReboot");
            SetDcsxServiceAutomaticStart(actionKey + "^DcsxServiceAutomaticStart");
            SetConnectStorageService(actionKey + "^ConnectStorageService");
            SetUnmountIsoImages(actionKey + "^UnmountIsoImages");
            SetDeleteIsoImages(actionKey + "^DeleteIsoImages");
            SetClearTempDirectory(actionKey + "^ClearTempDirectory");

            // First throws InvalidOperationException when no node in the tree carries this tag;
            // the same holds for the adapter and host adapter loops below. Only the children of
            // the first matching node get handlers.
            foreach (var child in action.AllNodes.First(n => NetworkBridgesTag.Equals(n.Data.Tag)).Children)
            {
                SetNetworkBridgesMethods(child);
            }

            foreach (var child in action.AllNodes.First(n => AdaptersTag.Equals(n.Data.Tag)).Children)
            {
                SetAdapterMethods(child);
            }

            foreach (var child in action.AllNodes.First(n => HostAdaptersTag.Equals(n.Data.Tag)).Children)
            {
                SetHostAdapterMethods(child);
            }
        }


        protected virtual void SetUploadSysprepIso(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {

                // The cast throws InvalidCastException if the host task is not a
                // ProxmoxDeploymentTask; every handler here that needs HostConnection depends on
                // this cast.
                var task =(ProxmoxDeploymentTask)GetActionHostTask(parent);

                var hostConnection = task.HostConnection;

                // The local sysprep ISO from Configuration goes to the task's ISO storage as "iso"
                // content; CreateVirtualMachine later refers to it by its file name in that same
                // storage.
                var uploadSysprepIsoIsoAction = new ProxmoxUploadFileAction
                {
                    ComputerName = hostConnection.Host,
                    SourcePath = Configuration.SysprepIsoPath,
                    DestinationStorage = task.TargetISOStorageDeviceName,
                    Content = "iso",
                    SkipIfExists = false
                };

                var uploadSysprepIsoIsoActionresult = uploadSysprepIsoIsoAction.Execute();

                // A skipped upload has no host task to wait on, so polling happens only when the
                // upload really ran; the status is checked every 10 seconds until the host task
                // ends.
                if (!uploadSysprepIsoIsoActionresult.IsSkipped)
                {
                    var act = new ProxmoxQueryTaskStatus()
                    {
                        TaskId = uploadSysprepIsoIsoActionresult.UPId,
                        IntervalInSeconds = 10
                    };

                    var waitActionResult = act.Execute();

                    if (waitActionResult.State == ResultState.Failure)
                    {
                        throw new Exception($"Wait task UploadSysprepIso failed : " + waitActionResult.ExitStatus);
                    }
                }

                return OperationActionResult.Success;
            });
        }
        protected virtual void SetUploadPluginInstaller(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                var hostConnection = ((ProxmoxDeploymentTask)GetActionHostTask(parent)).HostConnection;

                // The installer goes to a temporary location over SSH, using the user name and
                // password from the host connection's credential instead of the API connection
                // used by the other uploads.
                var uploadInstaller = new ProxmoxUploadToTmpAction
                {
                    ComputerName = hostConnection.Host,
                    SourcePath = Configuration.PluginInstallerPath,
                    SshUser = hostConnection.Credential.UserName,
                    SshPassword = hostConnection.Credential.Password
                };

                // A failure is logged with the host name, exception type and message, then
                // rethrown with throw; so the original stack trace is kept and the step still
                // fails.
                try
                {
                    uploadInstaller.Execute();
                }
                catch (Exception ex)
                {
                    Log.LogInfo($"UploadPluginInstaller failed for {hostConnection.Host}: {ex.GetType().Name}: {ex.Message}");
                    throw;
                }

                return OperationActionResult.Success;
            });
        }
        protected virtual void SetReloadNetworkConfig(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                var hostConnection = ((ProxmoxDeploymentTask)GetActionHostTask(parent)).HostConnection;
                var action = new ProxmoxReloadNetworkConfiguration { ComputerName = hostConnection.Host };
                var reloadNetworkConfigurationResult = action.Execute();

                // The reload result always carries a task id, so unlike the uploads the wait is
                // not guarded by a skip check; it polls every 5 seconds.
                var act = new ProxmoxQueryTaskStatus()
                {
                    TaskId = reloadNetworkConfigurationResult.UPId,
                    IntervalInSeconds = 5
                };

                var waitActionResult = act.Execute();

                if (waitActionResult.State == ResultState.Failure)
                {
                    throw new Exception($"Wait task ReloadNetworkConfiguration failed : " + waitActionResult.ExitStatus);
                }

                return OperationActionResult.Success;
            });
        }

        protected virtual void SetCreateVirtualMachine(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                var task = (ProxmoxDeploymentTask)GetActionHostTask(parent);

                var hostConnection = task.HostConnection;

                // Integer division by 1024^3 truncates to whole GiB; for example 53,687,091,200
                // bytes gives 50, and 1.5 GiB (1,610,612,736 bytes) gives 1.
                var diskSizeGB = Configuration.DiskMaxSizeBytes / (ulong)Math.Pow(1024, 3);  // Convert bytes to GB


                // Besides the values taken from Configuration and the task, the VM is created with
                // a 3600 shutdown timeout, shutdown order 1, protection enabled and start on boot.
                // The boot ISO is named by the file name part of the sysprep path.
                var createVmAction = new CreateProxmoxVirtualMachine
                {
                    ComputerName = hostConnection.Host,
                    Credential = hostConnection.Credential,
                    DisplayName = task.VirtualMachineName,
                    VirtualMachineId = task.VirtualMachineId,
                    DiskSizeGB = Configuration.DiskMaxSizeBytes / (ulong)Math.Pow(1024, 3),
                    TargetVMStorageDeviceName = task.TargetVMStorageDeviceName,
                    IsoFileName = Path.GetFileName(Configuration.SysprepIsoPath),
                    TargetISOStorageDeviceName = task.TargetISOStorageDeviceName,
                    CpuCount = Configuration.CpuCount,
                    CpuProcessor = Configuration.CpuProcessor,
                    RamSizeMb = Configuration.RamSizeMb,
                    VirtualMachineAgent = Configuration.VirtualMachineAgent,
                    VmHardwareModel = Configuration.VmHardwareModel,
                    ScsiHardware = Configuration.ScsiHardware,
                    ShutDownTimeOut = 3600,
                    ShutDownOrder = 1,
                    Protection = true,
                    VmArchitecture = Configuration.VmArchitecture,
                    VmMemoryBalloon = Configuration.VmMemoryBalloon,
                    VmBIOS = Configuration.VmBIOS,
                    VmSockets =Configuration.VmSockets,
                    OnBoot = true,
                    OStype = Configuration.OStype
                };

       

                var createVmResult = createVmAction.Execute();


                // Creation runs as a host task, and the handler returns only after the poll sees
                // it finish; a failed wait becomes an exception carrying the exit status.
                var act = new ProxmoxQueryTaskStatus()
                {
                    TaskId = createVmResult.UPId,
                    IntervalInSeconds = 5
                };

                var waitActionResult = act.Execute();

                if (waitActionResult.State == ResultState.Failure)
                {
                    throw new Exception($"Wait task CreatVirtualMachine failed : " + waitActionResult.ExitStatus);
                }

                return OperationActionResult.Success;
            });
        }
        protected virtual void SetCreateAutounattendIso(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                // No cast is made here, because this step uses only the base task's hypervisor,
                // port and path values and never contacts the host.
                var task = GetActionHostTask(parent);

                // The management port is the virtual port on this hypervisor whose Id equals the
                // task's ManagementPortId; First throws if no such port exists, and likewise below
                // if no network has its name.
                var mgmtPort = Configuration.VirtualPorts.OfType<VirtualMachinePortConfiguration>().First(p => p.HypervisorId.Equals(task.HypervisorId) && p.Id.Equals(task.ManagementPortId));

                var network = Configuration.Networks.First(n => n.Name.Equals(mgmtPort.NetworkName));

                // Every other port on this hypervisor whose network type is not Management counts
                // as an iSCSI interface; the network lookup for each port throws if its name is
                // missing from Configuration.Networks.
                var iscsiPorts = Configuration.VirtualPorts.OfType<VirtualMachinePortConfiguration>().Where(p => p.HypervisorId.Equals(task.HypervisorId) && Configuration.Networks.First(n => n.Name.Equals(p.NetworkName)).NetworkType != NetworkType.Management);

                // The answer file ties the static IP, CIDR, gateway and DNS to the management
                // port's MAC address; the remaining ports are passed only by MAC address.
                var act = new CreateAutounattendIso
                {
                    Path = task.TempAutounattendIsoPath,
                    ImageName = Configuration.SysprepImageName,
                    VirtualMachineName = task.VirtualMachineName,
                    LanguagePackTag = Configuration.LanguagePackTag,
                    AdministratorPassword = Configuration.AdministratorPassword,
                    LicenseKey = Configuration.LicenseKey,
                    InterfaceId = mgmtPort.MacAddress,
                    IscsiInterfaces = iscsiPorts.Select(p => p.MacAddress).ToArray(),
                    IpAddress = mgmtPort.IpAddress,
                    Cidr = network.Cidr,
                    DefaultGateway = network.DefaultGateway,
                    DnsServers = network.DnsServers
                };

                // The ISO is written to the task's TempAutounattendIsoPath, which the upload and
                // mount steps below read back.
                act.Execute();

                return OperationActionResult.Success;
            });
        }
        protected virtual void SetUploadAutounattendIso(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                var task = (ProxmoxDeploymentTask)GetActionHostTask(parent);
                var hostConnection = task.HostConnection;

                // The generated ISO goes to the same ISO storage as the sysprep ISO, so the mount
                // step can find it by file name alone.
                var uploadUnattendIsoAction = new ProxmoxUploadFileAction
                {
                    ComputerName = hostConnection.Host,
                    SourcePath = task.TempAutounattendIsoPath,
                    DestinationStorage = task.TargetISOStorageDeviceName,
                    Content = "iso",
                    SkipIfExists = false
                };

                var uploadResult = uploadUnattendIsoAction.Execute();

                // As with the sysprep upload, a wait happens only when a host task was started,
                // here polling every 5 seconds.
                if (!uploadResult.IsSkipped)
                {
                    var act = new ProxmoxQueryTaskStatus()
                    {
                        TaskId = uploadResult.UPId,
                        IntervalInSeconds = 5
                    };

                    var waitActionResult = act.Execute();

                    if (waitActionResult.State == ResultState.Failure)
                    {
                        throw new Exception($"Wait task UploadAutounattendIso failed : " + waitActionResult.ExitStatus);
                    }
                }

                return OperationActionResult.Success;
            });
        }
        protected virtual void SetMountAutounattendIsoDisk(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                var task = (ProxmoxDeploymentTask)GetActionHostTask(parent);

                var hostConnection = task.HostConnection;

                var mountUnattendIsoDiskAction = new ProxmoxAttachVMIsoDevice();

                mountUnattendIsoDiskAction.ComputerName = hostConnection.Host;
                mountUnattendIsoDiskAction.StorageDevice = task.TargetISOStorageDeviceName;
                // The ISO is referred to by the file name part of the local temporary path, which
                // is the name it has in the storage after upload.
                mountUnattendIsoDiskAction.IsoName = Path.GetFileName(task.TempAutounattendIsoPath);
                mountUnattendIsoDiskAction.Index = 1;

                mountUnattendIsoDiskAction.VirtualMachineId = task.VirtualMachineId;


                // No task id is polled after the attach, so the handler reports success as soon as
                // Execute returns.
                mountUnattendIsoDiskAction.Execute();

                return OperationActionResult.Success;
            });
        }

        protected virtual void SetValidateIscsiStorages(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                // With AutoCreatePool off, the step is reported as skipped and
                // ValidPoolStorageDeviceNames on the task is left as it was.
                if (!Configuration.AutoCreatePool)
                {
                    return OperationActionResult.Skipped;
                }

                var task = (ProxmoxDeploymentTask)GetActionHostTask(parent);

                var hostConnection = task.HostConnection;

                // The pool setting is matched by comparing its HostName with the task's
                // HypervisorId.
                var pool = Configuration.PoolSettings.FirstOrDefault(p => p.HostName.Equals(task.HypervisorId));

                // Only devices marked IsSelected are sent for validation; if StorageDevices is
                // null, the null-conditional makes the whole array null.
                var storageDeviceNames = pool.StorageDevices?.Where(device => device.IsSelected).Select(device => device.Name).ToArray();

                var validateStorage = new ProxmoxQueryValidAvailableStorage()
                {
                    ComputerName = hostConnection.Host,
                    StorageDeviceNames = storageDeviceNames
                };

                var result = validateStorage.Execute();

                // Selected devices that the host does not report as valid cause only a warning,
                // not a failure; for example, with A and B selected and only A valid, a single
                // warning names B. The ?? guard lets a null array skip the loop.
                foreach (var dev in storageDeviceNames ?? Enumerable.Empty<string>())
                {
                    if (!result.ValidStorageDeviceNames.Contains(dev))
                    {
                        Log.LogWarning(string.Format(Resources.PoolStorageDeviceInvalid, dev, task.HypervisorId));
                    }
                }

                // The host's valid list replaces any earlier value on the task and is what later
                // steps read, even when some selected devices were rejected.
                task.ValidPoolStorageDeviceNames = result.ValidStorageDeviceNames;

                return OperationActionResult.Success;
            });
        }
    }
}
