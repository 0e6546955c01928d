/*
 * Registers the Proxmox guest deployment steps. Each step is a delegate bound to an action key
 * through SetMethod, and it returns an OperationActionResult or throws. Host-side steps cast the
 * task to ProxmoxDeploymentTask and run Proxmox actions through HostConnection and
 * VirtualMachineId. Guest-side steps reach into the VM through VirtualMachineConnection and its
 * Credential. Steps share state through configuration objects. The MAC query writes MacAddress
 * onto the virtual port configurations, and the adapter query later reads it to fill DeviceId, so
 * the MAC query has to run first.
 */
using EvveVex.Integrations.Common.Core;
using EvveVex.Integrations.Common.Management.root.standardcimv2;
using EvveVex.SmartDeployment.Actions.GuestOs;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.ProxmoxGuestOs;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.Install;
using EvveVex.SmartDeployment.Templates.ProxmoxGuestOS.XmlTemplate;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Threading;

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS
{
	public abstract partial class ProxmoxGuestOsTemplate<T> : GuestOsTemplate<T, ProxmoxXmlConfigurationTemplate> where T : ProxmoxGuestOsConfiguration<T>, new()
	{
		#region work methods

		/// <summary>
		/// Skips unless AutoCreatePool is on and the task lists at least one valid pool device
		/// name. It then builds a map from device Id to SerialId and hands it to
		/// ProxmoxAssignStorage together with the configured SCSI hardware. If no pool setting
		/// matches this host, the map is still passed, just empty.
		/// </summary>
		protected virtual void SetAddStoragePhysicalDisks(string actionKey)
		{
			SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
			{
				if (!Configuration.AutoCreatePool)
					return OperationActionResult.OperationActionSkipped;

				var hostTask = (ProxmoxDeploymentTask)GetActionHostTask(parent);
				var host = hostTask.HostConnection;

				// A null or empty list gives a warning and a skip, not a failure.
				if (hostTask.ValidPoolStorageDeviceNames == null || !hostTask.ValidPoolStorageDeviceNames.Any())
				{
					Log.LogWarning(string.Format(Resources.PoolStorageDevicesInvalid, hostTask.HypervisorId));
					return OperationActionResult.OperationActionSkipped;
				}

				var storageDeviceIdDict = new System.Collections.Generic.Dictionary<string, string>();
				foreach (var ps in Configuration.PoolSettings)
				{
					// The host name comparison ignores case, so "PVE1" matches a pool setting
					// named "pve1".
					if (!ps.HostName.Equals(host.Host, StringComparison.OrdinalIgnoreCase))
						continue;

					foreach (var sd in ps.StorageDevices)
					{
						if (hostTask.ValidPoolStorageDeviceNames.Contains(sd.Name))
						{
							// The indexer assignment means a repeated Id keeps the last SerialId
							// instead of throwing as Add would.
							storageDeviceIdDict[sd.Id] = sd.SerialId;
						}
					}
				}

				var action = new ProxmoxAssignStorage();
				action.StorageDeviceIds = storageDeviceIdDict;
				action.ComputerName = host.Host;
				action.VirtualMachineId = hostTask.VirtualMachineId;
				
				action.ScsiHardware = Configuration.ScsiHardware;
				
				action.Execute();

				return OperationActionResult.OperationActionSuccessful;
			});
		}

		/// <summary>
		/// Starts the VM, then polls the Proxmox task named by the returned UPId every 5 seconds. A
		/// Failed state throws with the task's exit status. Any other final state counts as
		/// success.
		/// </summary>
		protected virtual void SetStartVirtualMachine(string actionKey)
		{
			SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
			{
				var task = (ProxmoxDeploymentTask)GetActionHostTask(parent);
				var server = task.HostConnection;

				var action = new ProxmoxStartVirtualMachine();
				action.ComputerName = server.Host;
				action.VirtualMachineId = task.VirtualMachineId;
				var actionResult = action.Execute();

				//wait task
				var queryAction = new ProxmoxQueryTaskStatus()
				{
					TaskId = actionResult.UPId,
					IntervalInSeconds = 5
				};
				var waitResult = queryAction.Execute();
				if (ResultState.Failed == waitResult.State)
				{
					// Throwing here fails the step, so later guest steps never run against a VM
					// that did not start.
					throw new Exception("Wait task StartVirtualMachine failed : " + waitResult.ExitStatus);
				}

				return OperationActionResult.OperationActionSuccessful;
			});
		}

		/// <summary>
		/// Reads the VM's map from net device index to MAC from the host. It copies each MAC onto
		/// the matching virtual port of this hypervisor, keyed by NetDeviceIndex.
		/// </summary>
		protected virtual void SetQueryEthernetPortResources(string actionKey)
		{
			SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
			{
				var task = (ProxmoxDeploymentTask)GetActionHostTask(parent);

				// Only ports whose HypervisorId equals the task's are touched, so ports that
				// belong to other hosts keep their values.
				var virtualPorts = Configuration.VirtualPorts.OfType<VirtualMachinePortConfiguration>().Where(a => a.HypervisorId.Equals(task.HypervisorId)).ToArray();

				var host = task.HostConnection;
				var action = new ProxmoxQueryMacAddress();
				action.ComputerName = host.Host;
				action.VirtualMachineId = task.VirtualMachineId;

				var actionResult = action.Execute();

				foreach (var pc in virtualPorts)
				{
					if (pc.NetDeviceIndex != null && actionResult.MacAddressDict.ContainsKey(pc.NetDeviceIndex))
					{
						pc.MacAddress = actionResult.MacAddressDict[pc.NetDeviceIndex];
					}
					else
					{
						// A port with no index, or with no entry in the map, gets a null MAC and a
						// warning rather than failing. SetQueryVirtualAdapters later calls Replace
						// on MacAddress, which throws a NullReferenceException for such a port.
						pc.MacAddress = null;
						Log.LogWarning("MacAddress of network device " + pc.NetDeviceIndex + " not found.");
					}
				}
				
				return OperationActionResult.OperationActionSuccessful;
			});
		}

		/// <summary>
		/// Same pattern as the start step: stop the VM, poll the returned UPId every 5 seconds, and
		/// throw if the task reports Failed.
		/// </summary>
		protected virtual void SetTurnOffVirtualMachine(string actionKey)
		{
			SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
			{
				var task = (ProxmoxDeploymentTask)GetActionHostTask(parent);
				var server = task.HostConnection;

				var action = new ProxmoxStopVirtualMachine();
				action.ComputerName = server.Host;
				action.VirtualMachineId = task.VirtualMachineId;
				var actionResult = action.Execute();

				//wait task
				var queryAction = new ProxmoxQueryTaskStatus()
				{
					TaskId = actionResult.UPId,
					IntervalInSeconds = 5
				};
				var waitResult = queryAction.Execute();
				if (ResultState.Failed == waitResult.State)
				{
					throw new Exception("Wait task StopVirtualMachine failed : " + waitResult.ExitStatus);
				}

				return OperationActionResult.OperationActionSuccessful;
			});
		}

		/// <summary>
		/// Waits for the VM to answer pings, trying every 20 seconds until TimeoutInMinutes has
		/// passed. Success is returned on the first reply, Timeout after the deadline. Both First
		/// lookups throw InvalidOperationException, failing the step, if no management port or
		/// network matches.
		/// </summary>
		protected virtual void SetWaitOsDeployment(string actionKey)
		{
			SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
			{
				var task = (ProxmoxDeploymentTask)GetActionHostTask(parent);

				var mgmtPort = Configuration.VirtualPorts.First((p) => p.HypervisorId.Equals(task.HypervisorId) && p.Id.Equals(task.ManagementPortId));
				var net = Configuration.Networks.First(n => n.Name.Equals(mgmtPort.NetworkName));

				var server = task.VirtualMachineConnection;
				var timeOut = Configuration.TimeoutInMinutes;

				//wait
				var ping = new Ping();
				Stopwatch stopWatch = Stopwatch.StartNew();
				// The do-while sends at least one ping even when the timeout is zero. With a
				// timeout of 10 minutes there are roughly 30 attempts, since each costs the ping
				// time plus a 20-second sleep.
				do
				{
					try
					{
						var nr = ping.Send(server.Host);
						if (nr != null && IPStatus.Success == nr.Status) return OperationActionResult.OperationActionSuccessful;
					}
					catch (Exception)
					{
					}
					Thread.Sleep(TimeSpan.FromSeconds(20));
				} while (stopWatch.Elapsed < TimeSpan.FromMinutes(timeOut));

				return OperationActionResult.OperationActionTimeout;
			});
		}

		/// <summary>
		/// Clears Succeeded first, so a failed attempt leaves the connection marked unusable. It
		/// then runs a system info query with the VM credentials.
		/// </summary>
		protected virtual void SetConnectVirtualMachine(string actionKey)
		{
			SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
			{
				var server = GetActionHostTask(parent).VirtualMachineConnection;
				server.Succeeded = false;

				var action = new GetSystemInfoInstallAction()
				{
					ComputerName = server.Host,
					Credential = server.Credential
				};
				try
				{
					action.Execute();
					server.Succeeded = true;
					Log.Write("Connected to host: " + server.Host);
				}
				catch (Exception ex)
				{
					Log.Write(ex.ToString());
					parent.Details = ex.Message ?? "";
					// Any exception is logged and its message is stored in parent.Details. The
					// step then returns Timeout rather than Failed.
					return OperationActionResult.OperationActionTimeout;
				}
				return OperationActionResult.OperationActionSuccessful;
			});
		}

		protected virtual void SetVmCurrentTimeZone(string actionKey)
		{
			SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
			{
				var server = GetActionHostTask(parent).VirtualMachineConnection;

				var action = new SetCurrentTimeZone();
				action.ComputerName = server.Host;
				action.Credential = server.Credential;
				action.TimeZoneId = Configuration.TimeZoneId;
				action.Execute();
				return OperationActionResult.OperationActionSuccessful;
			});
		}

		/// <summary>
		/// For each port of this hypervisor, removes the dashes from the MAC and looks for the
		/// adapter whose MacAddress equals the result exactly. For example, "AA-BB-CC-DD-EE-FF"
		/// becomes "AABBCCDDEEFF". That adapter's DeviceId is stored on the port.
		/// </summary>
		protected virtual void SetQueryVirtualAdapters(string actionKey)
		{
			SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
			{
				var task = GetActionHostTask(parent);
				var server = task.VirtualMachineConnection;
				var virtualPorts = Configuration.VirtualPorts.OfType<VirtualMachinePortConfiguration>().Where(a => a.HypervisorId.Equals(task.HypervisorId)).ToArray();

				var action = new QueryNetworkAdapters();
				action.ComputerName = server.Host;
				action.Credential = server.Credential;
				var netAdapters = action.Execute().Adapters.ToArray();

				foreach (var vp in virtualPorts)
				{
					string macFormat = vp.MacAddress.Replace("-", "");
					// string.Equals is ordinal and case-sensitive, so the adapter must report the
					// MAC in the same case. First throws if no adapter matches.
					var adapter = netAdapters.First(a => macFormat.Equals(a.MacAddress));
					vp.DeviceId = adapter.DeviceId;
				}
				return OperationActionResult.OperationActionSuccessful;
			});
		}

		/// <summary>
		/// Runs only when PinVmInitiatorIqn is set, otherwise it reports Skipped.
		/// </summary>
		protected virtual void SetPinVmInitiatorName(string actionKey)
		{
			SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
			{
				if (!Configuration.PinVmInitiatorIqn)
					return OperationActionResult.OperationActionSkipped;

				var server = GetActionHostTask(parent).VirtualMachineConnection;
				var action = new PinIscsiInitiatorIqnInstallAction { ComputerName = server.Host, Credential = server.Credential };
				action.Execute();
				return OperationActionResult.OperationActionSuccessful;
			});
		}

		/// <summary>
		/// Guarded by the same AutoCreatePool flag as the storage assignment step. The GPT
		/// preparation runs inside the VM with SkipDiskOnError set.
		/// </summary>
		protected virtual void SetPrepareGptDisks(string actionKey)
		{
			SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
			{
				if (!Configuration.AutoCreatePool)
					return OperationActionResult.OperationActionSkipped;

				var server = GetActionHostTask(parent).VirtualMachineConnection;

				var action = new PrepareGptDisks { ComputerName = server.Host, Credential = server.Credential };
				action.SkipDiskOnError = true;
				action.Execute();
				return OperationActionResult.OperationActionSuccessful;
			});
		}

		/// <summary>
		/// Stops the "Dcsx" service inside the VM, allowing up to 5 minutes.
		/// </summary>
		protected virtual void SetStopDcsxService(string actionKey)
		{
			SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
			{
				var server = GetActionHostTask(parent).VirtualMachineConnection;
				var action = new StopWinServiceInstallAction { ComputerName = server.Host, Credential = server.Credential };
				action.ServiceName = "Dcsx";
				action.Timeout = TimeSpan.FromMinutes(5);
				action.Execute();
				return OperationActionResult.OperationActionSuccessful;
			});
		}

		protected virtual void SetDcsAdminPassword(string actionKey)
		{
			SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
			{
				var server = GetActionHostTask(parent).VirtualMachineConnection;
				// The configured SecureString is turned into a plain string here, because
				// ExecutivePasswordInstallAction takes it through its Password property.
				var password = Configuration.DcsAdminPassword.ToUnsecureString();
				var action = new ExecutivePasswordInstallAction { ComputerName = server.Host, Credential = server.Credential };
				action.Password = password;
				action.Execute();
				return OperationActionResult.OperationActionSuccessful;
			});
		}

		/// <summary>
		/// Returns whatever result InstallFragment.RebootMethod gives for the VM connection, so the
		/// reboot's own outcome decides this step.
		/// </summary>
		protected virtual void SetDcsxReboot(string actionKey)
		{
			SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
			{
				var server = GetActionHostTask(parent).VirtualMachineConnection;
				var rc = new RebootConfiguration { OperationalServer = server };
				return InstallFragment.RebootMethod(rc);
			});
		}

		/// <summary>
		/// Sets the "Dcsx" service start mode to Automatic inside the VM.
		/// </summary>
		protected virtual void SetDcsxServiceAutomaticStart(string actionKey)
		{
			SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
			{
				var server = GetActionHostTask(parent).VirtualMachineConnection;
				var action = new WinServiceStartModeInstallAction { ComputerName = server.Host, Credential = server.Credential };
				action.ServiceName = "Dcsx";
				action.StartMode = ServiceStartMode.Automatic;
				action.Execute();
				return OperationActionResult.OperationActionSuccessful;
			});
		}

		/// <summary>
		/// Stores the Id of the first server that CollectDataPrerequisite returns on the task as
		/// StorageServerId. Index 0 throws if the list is empty.
		/// </summary>
		protected virtual void SetConnectStorageService(string actionKey)
		{
			SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
			{
				var task = GetActionHostTask(parent);
				var server = task.VirtualMachineConnection;
				var action = new CollectDataPrerequisite { ComputerName = server.Host, Credential = server.Credential };
				var actionResult = action.Execute();
				task.StorageServerId = actionResult.Servers[0].Id;
				return OperationActionResult.OperationActionSuccessful;
			});
		}

		/// <summary>
		/// Unmount errors are caught and reported as Failed, with the message in parent.Details,
		/// instead of propagating as an exception.
		/// </summary>
		protected virtual void SetUnmountIsoImages(string actionKey)
		{
			SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
			{
				var task = (ProxmoxDeploymentTask)GetActionHostTask(parent);
				var server = task.HostConnection;
				var action = new ProxmoxUnmountIsoImages();
				action.ComputerName = server.Host;
				action.VirtualMachineId = task.VirtualMachineId;

				try
				{
					action.Execute();
				}
				catch (Exception ex)
				{
					parent.Details = ex.Message;
					return OperationActionResult.OperationActionFailed;
				}
				return OperationActionResult.OperationActionSuccessful;
			});
		}

		#endregion
	}
}
