/*
 * Registers Hyper-V guest deployment steps as handlers under action keys. Each handler resolves
 * the HypervDeploymentTask for its parent action, builds a remote action against the task's host
 * connection, runs it, and returns Executed. Steps pass state through the task. The VM id, system
 * SCSI controller id, disk drive id and DVD drive ids written by earlier steps are read by later
 * ones, so the VM must exist before controllers, and controllers before drives, VHDs and ISO
 * mounts. The ISO cache check sets the flag that the sysprep upload reads.
 */
using EvveVex.Integrations.Common.Management;
using EvveVex.Integrations.Common.Net;
using EvveVex.SmartDeployment.Actions.GuestOs;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate;
using System.Linq;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
	public abstract partial class HypervGuestOsTemplate<T> : GuestOsTemplate<T, HypervXmlConfigurationTemplate>
		where T : HypervGuestOsConfiguration<T>, new()
	{
		protected virtual void SetClientMethods(NTree<Action> action)
		{
			// Child keys are the parent key, a '^' and a step name. For a parent key "Root" this
			// gives "Root^ConnectMirrorPorts", while the nameof forms give "Root^SetBackupFolder",
			// which keeps the "Set" prefix.
			var actionKey = action.NameKey;
			SetConnectMirrorPorts(actionKey + "^ConnectMirrorPorts");
			SetCreateDiskPool(actionKey + "^CreateDiskPool");
			SetBackupFolder(actionKey + '^' + nameof(SetBackupFolder));
			SetConnectToTargets(actionKey + "^ConnectToTargets");
			SetWaitClientPort(actionKey + "^WaitClientPort");
			SetRegisterHost(actionKey + "^RegisterHost");
			SetHostPreferredServer(actionKey + '^' + nameof(SetHostPreferredServer));
			SetServerHypervisor(actionKey + '^' + nameof(SetServerHypervisor));
		}

		protected virtual void SetSmpNodeMethods(NTree<Action> action)
		{
			var actionKey = action.NameKey;
			
			// Uses the same '^' key scheme as SetClientMethods, under this node's own NameKey.
			SetAddSmpStorageArray(actionKey + "^AddSmpStorageArray");
			SetCreateTemplate(actionKey + "^CreateTemplate");
		}

		protected virtual void SetCreateAutounattendIso(string actionKey)
		{
			SetMethod(actionKey, (parent, e) =>
			{
				var task = GetActionHostTask(parent);

				// First throws InvalidOperationException if no port matches the task's hypervisor
				// and ManagementPortId, or if no network has that port's name.
				var mgmtPort = Configuration.VirtualPorts.First(p => p.HypervisorId.Equals(task.HypervisorId) && p.Id.Equals(task.ManagementPortId));
				var network = Configuration.Networks.First(n => n.Name.Equals(mgmtPort.NetworkName));
				// Selects the VirtualMachinePortConfiguration ports on the same hypervisor whose
				// network is not Management. The query is lazy and runs at ToArray below, where a
				// port naming an unknown network makes the inner First throw.
				var iscsiPorts = Configuration.VirtualPorts.OfType<VirtualMachinePortConfiguration>().Where(p => p.HypervisorId.Equals(task.HypervisorId) && Configuration.Networks.First(n => n.Name.Equals(p.NetworkName)).NetworkType != NetworkType.Management);
				var createImage = new CreateAutounattendIso
				{
					Path = task.TempAutounattendIsoPath,
					ImageName = Configuration.SysprepImageName,
					ComputerName = task.ComputerName,
					LanguagePackTag = Configuration.LanguagePackTag,
					AdministratorPassword = Configuration.AdministratorPassword,
					LicenseKey = Configuration.LicenseKey,
					InterfaceId = mgmtPort.MacAddress.ToFormattedString('-'),
					UseDhcp = network.UseDhcp,
					IscsiInterfaces = iscsiPorts.Select(p => p.MacAddress.ToFormattedString('-')).ToArray()
				};
				// Static addressing is copied only when DHCP is off. With DHCP on, IpAddress,
				// Cidr, gateway and DNS stay unset on the image request.
				if (!network.UseDhcp)
				{
					createImage.IpAddress = mgmtPort.IpAddress;
					createImage.Cidr = network.Cidr;
					createImage.DefaultGateway = network.DefaultGateway;
					createImage.DnsServers = network.DnsServers;
				}
				createImage.Execute();
				return OperationActionResult.Executed;
			});
		}

		protected virtual void SetValidateSysprepIsoCache(string actionKey)
		{
			SetMethod(actionKey, (parent, e) =>
			{
				// The cast throws InvalidCastException if the host task is not a
				// HypervDeploymentTask. Every handler below depends on the same cast.
				var task = (HypervDeploymentTask)GetActionHostTask(parent);
				var connection = task.HostConnection;

				try
				{
					// The hash comes from the local source ISO and is compared with the copy
					// already at the task's path on the host. A match lets the upload step skip
					// the copy.
					var md5 = IOService.GetMd5Cheksum(Configuration.SysprepIsoPath);
					var validate = new FileHashPrerequisite
					{
						ComputerName = connection.Host,
						Credential = connection.Credential,
						Path = task.SysprepIsoPath,
						Md5Hash = md5
					};
					var result = validate.Execute();
					// The flag is true only when the remote file check returns Success. Any other
					// state leaves the copy enabled.
					task.SkipIsoCopyIfExists = result.State == ResultState.Success;
				}
				catch (System.Exception)
				{
					// Any exception, whether from reading the local file or from the remote check,
					// is swallowed so the step still succeeds. The ISO will then be uploaded
					// again.
					task.SkipIsoCopyIfExists = false;
				}
				

				return OperationActionResult.Executed;
			});
		}

		protected virtual void SetUploadSysprepIso(string actionKey)
		{
			SetMethod(actionKey, (parent, e) =>
			{
				var task = (HypervDeploymentTask)GetActionHostTask(parent);
				var connection = task.HostConnection;
				var dist = new DistributeFileInstallAction
				{
					ComputerName = connection.Host,
					Credential = connection.Credential,
					SourcePath = Configuration.SysprepIsoPath,
					DestinationPath = task.SysprepIsoPath,
					SkipIfExists = task.SkipIsoCopyIfExists,
					Overwrite = true
				};
				dist.Execute();
				return OperationActionResult.Executed;
			});
		}

		protected virtual void SetUploadAutounattendIso(string actionKey)
		{
			SetMethod(actionKey, (parent, e) =>
			{
				var task = (HypervDeploymentTask)GetActionHostTask(parent);
				var connection = task.HostConnection;
				// The autounattend ISO is always copied (SkipIfExists is false) and overwrites any
				// file at AutounattendIsoPath. It comes from the task's temporary path written by
				// SetCreateAutounattendIso, which must run first.
				var dist = new DistributeFileInstallAction
				{
					ComputerName = connection.Host,
					Credential = connection.Credential,
					SourcePath = task.TempAutounattendIsoPath,
					DestinationPath = task.AutounattendIsoPath,
					SkipIfExists = false,
					Overwrite = true
				};
				dist.Execute();
				return OperationActionResult.Executed;
			});
		}

		protected virtual void SetCreateVirtualSwitch(string actionKey)
		{
			SetMethod(actionKey, (parent, e) =>
			{
				var task = (HypervDeploymentTask)GetActionHostTask(parent);
				var vSwitch = GetActionVirtualSwitch(task.HypervisorId, parent);
				var connection = task.HostConnection;

				// Picks the physical adapter on the switch's hypervisor whose VirtualSwitchId
				// equals the switch id. Its Id becomes the external port, and First throws if no
				// adapter is bound to this switch.
				var physicalAdapter = Configuration.PhysicalAdapters.First(a => a.HypervisorId.Equals(vSwitch.HypervisorId) && vSwitch.Id.Equals(a.VirtualSwitchId));
				var createVSwitch = new CreateHypervVirtualSwitch
				{
					ComputerName = connection.Host,
					Credential = connection.Credential,
					DisplayName = vSwitch.Name,
					ExternalPortId = physicalAdapter.Id,
					BandwidthReservationMode = BandwidthReservationMode.Absolute
				};
				var result = createVSwitch.Execute();
				// Stores the created switch's id on the switch configuration itself, not on the
				// task.
				vSwitch.InventoryId = result.VirtualSwitchId;
				return OperationActionResult.Executed;
			});
		}

		protected virtual void SetCreateSystemVirtualHardDisk(string actionKey)
		{
			SetMethod(actionKey, (parent, e) =>
			{
				var task = (HypervDeploymentTask)GetActionHostTask(parent);
				var connection = task.HostConnection;
				// Creates the system disk file at SystemVhdPath with
				// Configuration.DiskMaxSizeBytes as its maximum size. SetAddSystemVirtualHardDisk
				// later attaches this same path.
				var createVhd = new CreateHypervVirtualHardDisk
				{
					ComputerName = connection.Host,
					Credential = connection.Credential,
					Path = task.SystemVhdPath,
					MaxSizeBytes = Configuration.DiskMaxSizeBytes
				};
				createVhd.Execute();
				return OperationActionResult.Executed;
			});
		}

		protected virtual void SetCreateVirtualMachine(string actionKey)
		{
			SetMethod(actionKey, (parent, e) =>
			{
				var task = (HypervDeploymentTask)GetActionHostTask(parent);
				var connection = task.HostConnection;
				var createVm = new CreateHypervVirtualMachine
				{
					ComputerName = connection.Host,
					Credential = connection.Credential,
					DisplayName = task.VirtualMachineName,
					CpuCount = Configuration.CpuCount,
					RamSizeMb = Configuration.RamSizeMb,
					DataRoot = task.DataRoot
				};
				var result = createVm.Execute();
				// VirtualMachineId is read by every later step in this file, so this step must
				// come before them.
				task.VirtualMachineId = result.VirtualMachineId;
				return OperationActionResult.Executed;
			});
		}

		protected virtual void SetAddSystemScsiController(string actionKey)
		{
			SetMethod(actionKey, (parent, e) =>
			{
				var task = (HypervDeploymentTask)GetActionHostTask(parent);
				var connection = task.HostConnection;
				var addScsiController = new AddHypervScsiController
				{
					ComputerName = connection.Host,
					Credential = connection.Credential,
					VirtualMachineId = task.VirtualMachineId
				};
				var result = addScsiController.Execute();
				// No ControllersCount is set here, and only the first returned controller is kept
				// as the system controller.
				task.SystemScsiControllerId = result.Controllers[0];
				return OperationActionResult.Executed;
			});
		}

		protected virtual void SetAddSystemDiskDrive(string actionKey)
		{
			SetMethod(actionKey, (parent, e) =>
			{
				var task = (HypervDeploymentTask)GetActionHostTask(parent);
				var connection = task.HostConnection;
				// Slots on the system controller are 0 for the system disk, 1 for the sysprep DVD
				// and 2 for the autounattend DVD. They must stay distinct or the drives would
				// collide.
				var addDiskDrive = new AddHypervDiskDrive
				{
					ComputerName = connection.Host,
					Credential = connection.Credential,
					VirtualMachineId = task.VirtualMachineId,
					ScsiControllerId = task.SystemScsiControllerId,
					AddressOnParent = 0
				};
				var result = addDiskDrive.Execute();
				task.SystemDiskDriveId = result.DiskDriveId;
				return OperationActionResult.Executed;
			});
		}

		protected virtual void SetAddSystemVirtualHardDisk(string actionKey)
		{
			SetMethod(actionKey, (parent, e) =>
			{
				var task = (HypervDeploymentTask)GetActionHostTask(parent);
				var connection = task.HostConnection;
				// Needs both the VHD file from SetCreateSystemVirtualHardDisk and the drive id
				// from SetAddSystemDiskDrive.
				var addVhd = new AddHypervVirtualHardDisk
				{
					ComputerName = connection.Host,
					Credential = connection.Credential,
					VirtualMachineId = task.VirtualMachineId,
					DiskDriveId = task.SystemDiskDriveId,
					VirtualHardDiskPath = task.SystemVhdPath
				};
				addVhd.Execute();
				return OperationActionResult.Executed;
			});
		}

		protected virtual void SetAddSysprepDvdDrive(string actionKey)
		{
			SetMethod(actionKey, (parent, e) =>
			{
				var task = (HypervDeploymentTask)GetActionHostTask(parent);
				var connection = task.HostConnection;
				// AddressOnParent 1 places this DVD next to the system disk at 0 on the same
				// controller.
				var addDvd = new AddHypervDvdDrive
				{
					ComputerName = connection.Host,
					Credential = connection.Credential,
					VirtualMachineId = task.VirtualMachineId,
					ScsiControllerId = task.SystemScsiControllerId,
					AddressOnParent = 1
				};
				var result = addDvd.Execute();
				task.SysprepDvdDriveId = result.DvdDriveId;
				return OperationActionResult.Executed;
			});
		}

		protected virtual void SetMountSysprepIsoDisk(string actionKey)
		{
			SetMethod(actionKey, (parent, e) =>
			{
				var task = (HypervDeploymentTask)GetActionHostTask(parent);
				var connection = task.HostConnection;
				// Mounts the ISO uploaded by SetUploadSysprepIso into the drive created by
				// SetAddSysprepDvdDrive.
				var mount = new MountHypervIsoDisk
				{
					ComputerName = connection.Host,
					Credential = connection.Credential,
					VirtualMachineId = task.VirtualMachineId,
					DvdDriveId = task.SysprepDvdDriveId,
					IsoDiskPath = task.SysprepIsoPath
				};
				var result = mount.Execute();
				// The returned virtual DVD disk id is kept on the task separately from the drive
				// id.
				task.SysprepDvdDiskId = result.VirtualDvdDiskId;
				return OperationActionResult.Executed;
			});
		}

		protected virtual void SetAddAutounattendDvdDrive(string actionKey)
		{
			SetMethod(actionKey, (parent, e) =>
			{
				var task = (HypervDeploymentTask)GetActionHostTask(parent);
				var connection = task.HostConnection;
				var addDvd = new AddHypervDvdDrive
				{
					ComputerName = connection.Host,
					Credential = connection.Credential,
					VirtualMachineId = task.VirtualMachineId,
					ScsiControllerId = task.SystemScsiControllerId,
					AddressOnParent = 2
				};
				var result = addDvd.Execute();
				task.AutounattendDvdDriveId = result.DvdDriveId;
				return OperationActionResult.Executed;
			});
		}

		protected virtual void SetMountAutounattendIsoDisk(string actionKey)
		{
			SetMethod(actionKey, (parent, e) =>
			{
				var task = (HypervDeploymentTask)GetActionHostTask(parent);
				var connection = task.HostConnection;
				// Mirrors the sysprep mount, using the autounattend drive and the ISO path written
				// by SetUploadAutounattendIso.
				var mount = new MountHypervIsoDisk
				{
					ComputerName = connection.Host,
					Credential = connection.Credential,
					VirtualMachineId = task.VirtualMachineId,
					DvdDriveId = task.AutounattendDvdDriveId,
					IsoDiskPath = task.AutounattendIsoPath
				};
				var result = mount.Execute();
				task.AutounattendDvdDiskId = result.VirtualDvdDiskId;
				return OperationActionResult.Executed;
			});
		}
		
		protected virtual void SetAddStorageScsiControllers(string actionKey)
		{
			SetMethod(actionKey, (parent, e) =>
			{
				// When pools are not auto-created, no controllers are added and
				// StorageScsiControllers is left unchanged. The step reports
				// SkippedDueToRequisites instead of Executed.
				if (!Configuration.AutoCreatePool)
				{
					return OperationActionResult.SkippedDueToRequisites;
				}
				var task = (HypervDeploymentTask)GetActionHostTask(parent);
				var connection = task.HostConnection;
				var addScsiController = new AddHypervScsiController
				{
					ComputerName = connection.Host,
					Credential = connection.Credential,
					VirtualMachineId = task.VirtualMachineId,
					ControllersCount = task.StorageScsiControllersCount
				};
				var result = addScsiController.Execute();
				// The whole returned list is kept, unlike the system controller step, which keeps
				// only element 0.
				task.StorageScsiControllers = result.Controllers;
				return OperationActionResult.Executed;
			});
		}
	}
}
