/*
 * Registers the handlers behind a Proxmox guest OS template's workflow actions: two pre-checks
 * (name lookup and dependent packages), task creation and a build step that regenerates the
 * per-host parts of the action tree. The create-tasks handler fills Configuration.Tasks with one
 * task per hypervisor, and BuildWorkflow reads those tasks back to add hypervisor, bridge, adapter
 * and client containers, expanding each from a resource fragment through InsertMeta. Tasks must
 * therefore exist before Build runs. Build then calls SetDynamicMethods so that handlers are bound
 * to the nodes it has just created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;

using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.ProxmoxGuestOs;

using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.GuestOs;

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS {
	public abstract partial class ProxmoxGuestOsTemplate<T>
		: GuestOsTemplate<T, XmlTemplate.ProxmoxXmlConfigurationTemplate>
		where T : ProxmoxGuestOsConfiguration<T>, new() {

		#region Dynamic Methods

		protected virtual void SetNslookupVmNames(string actionKey) {
			// A host counts as a conflict when its DnsInstallAction succeeds. For example, with
			// hosts A and B where only B succeeds, the details text lists "B" and the step is
			// Invalid. Valid needs every host to fail that action.
			SetMethod(actionKey, (parent, e) => {
				if (Configuration.SkipNslookupValidation) {
					return OperationActionResult.Skipped;
				}
				List<string> vmNames = new List<string>();
				foreach (ProxmoxHostConfiguration hostCfg in Configuration.Hypervisors) {
					// Do not handle exceptions.
					ActionResult result = new DnsInstallAction() { HostName = hostCfg.ComputerName }.Execute();
					if (result.State == EvveVex.SmartDeployment.Common.Entity.ResultState.Succeeded) {
						vmNames.Add(hostCfg.ComputerName);
					}
				}
				if (vmNames.Count > 0) {
					parent.Details.Text = string.Format(GuestOsResources.HostConfigInvalidVmNameNslookup, string.Join(", ", vmNames));
					return OperationActionResult.Invalid;
				}
				return OperationActionResult.Valid;
			});
		}

		protected virtual void SetValidateDependentPackages(string actionKey) {
			// Returns Invalid at the first host whose check ends in Failed, and the remaining
			// hosts are not checked. Any other result state counts as passing. Every host is
			// checked with the cluster connection's credentials.
			SetMethod(actionKey, (parent, e) => {
				foreach (ProxmoxHostConfiguration hostCfg in Configuration.Hypervisors) {

					StorableConnectionData connection = Configuration.ClusterConnection;
					var action = new ValidateDependentPackages() { ComputerName = hostCfg.Name };
					action.UserName = connection.Credential.UserName;
					action.Password = connection.Credential.Password;

					if (action.Execute().State == EvveVex.SmartDeployment.Common.Entity.ResultState.Failed) {
						return OperationActionResult.Invalid;
					}
				}
				return OperationActionResult.Valid;
			});
		}

		protected virtual void SetBuildNetworkConfiguration(string actionKey) {
			SetMethod(actionKey, BuildNetworkConfigurationMethod);
		}

		protected virtual void SetCreateTasks(string actionKey) {
			SetMethod(actionKey, (parent, e) => {
				var tasks = new List<DeploymentTask>();
				// First() throws when no Management network is configured, so at least one is
				// required, and only the first one is used.
				var mgmtNets = Configuration.Networks.Where(n => n.NetworkType == NetworkType.Management).ToArray();
				var mgmtNet = mgmtNets.First();

				// Existing VM ids must be numeric strings, because int.Parse throws otherwise.
				// They seed the set of taken ids.
				var vmIds = Configuration.VirtualMachines.Select(x => int.Parse(x.Id)).ToList();

				// Returns the smallest integer from 100 upward that is not in ids. For example,
				// ids {100, 101, 105} give 102.
				Func<List<int>, int> GetNewID = (ids) => {
					int low = 100, high = 999999999;
					ids = ids.OrderBy(x => x).ToList();
					return Enumerable.Range(low, high - low + 1).Except(ids).First();
				};

				int iTask = 0;
				foreach (ProxmoxHostConfiguration hostCfg in Configuration.Hypervisors.Cast<ProxmoxHostConfiguration>()) {
					var hypervisor = Configuration.Inventory.GetItem<ProxmoxHost>(hostCfg.Id);
					var task = new ProxmoxDeploymentTask() {
						Id = $"task-{iTask}",
						HypervisorId = hypervisor.Id,
						HostConnection = hostCfg.Connection,
						VirtualMachineName = hostCfg.ComputerName,
						ComputerName = hostCfg.ComputerName
					};
					var id = GetNewID(vmIds);
					task.VirtualMachineId = id.ToString();
					// Recording the new id makes the next hypervisor receive a different one:
					// after 102 the next call returns 103.
					vmIds.Add(id);
					// Each hypervisor must have a virtual port on the management network, or
					// First() throws. That port's IP address becomes the host the VM is reached
					// at, using the administrator credentials.
					var managementPort = Configuration.VirtualPorts.First(p => {
						return p.HypervisorId.Equals(hypervisor.Id)
							&& p.NetworkName.Equals(mgmtNet.Name);
					});
					task.ManagementPortId = managementPort.Id;
					task.VirtualMachineConnection = new StorableConnectionData() {
						Host = managementPort.IpAddress.ToString(),
						Credential = new NetworkCredential(Configuration.AdministratorName, Configuration.AdministratorPassword)
					};
					// The path is resolved against the process's current directory, so task-0 maps
					// to a task-0 folder there.
					task.TempDirectory = Path.GetFullPath($".\\{task.Id}");
					task.TempAutounattendIsoPath = Path.Combine(task.TempDirectory, "Autounattend.iso");
					task.TargetISOStorageDeviceName = hostCfg.TargetISOStorageDevice.Name;
					task.TargetVMStorageDeviceName = hostCfg.TargetVMStorageDevice.Name;
					// Only the file name of the configured sysprep ISO is kept, placed inside the
					// task's temp directory.
					task.SysprepIsoPath = Path.Combine(task.TempDirectory, Path.GetFileName(Configuration.SysprepIsoPath));
					// Resolves to the same path as TempAutounattendIsoPath.
					task.AutounattendIsoPath = Path.Combine(task.TempDirectory, Path.GetFileName(task.TempAutounattendIsoPath));
					tasks.Add(task);

					iTask++;
				}
				// Replaces any earlier task list rather than appending to it.
				Configuration.Tasks = tasks.ToArray();
				return OperationActionResult.Valid;
			});
		}

		protected virtual void SetBuild(string actionKey) {
			// The order matters: the handlers bound by SetDynamicMethods attach to nodes that
			// BuildWorkflow has just created.
			SetMethod(actionKey, (parent, e) => {
				BuildWorkflow();
				SetDynamicMethods();
				return OperationActionResult.Valid;
			});
		}

		protected virtual void SetDeploy() {
			SetDeploy("Deploy");
		}

		protected virtual void SetDeploy(string actionKey) {
			// Binds only the hypervisor-node handlers. Client handlers are bound through
			// SetDynamicMethods.
			SetHypervisorsMethods();
		}

		protected virtual void SetDynamicMethods() {
			SetHypervisorsMethods();
			SetClientsMethods();
		}

		protected virtual void SetHypervisorsMethods() {
			// Each child of the hypervisors root is one task's container, built by BuildWorkflow,
			// and gets its own handlers.
			foreach (NTree<EvveVex.SmartDeployment.Engine.Model.Action> node in Actions.AllNodes.First(s => HypervisorsTag.Equals(s.Data.Tag)).Children) {
				SetHypervisorMethods(node);
			}
		}

		protected virtual void BuildWorkflow() {
			// use the engine instance to begin and end the change of actions tree
			var engine = (EvveVex.SmartDeployment.Engine.Workflow.EngineBase)Engine;
			// The finally block closes the template change even if any lookup or fragment
			// insertion throws partway through.
			try {
				engine.StartTemplateChange();

				NTree<EvveVex.SmartDeployment.Engine.Model.Action> hostsRoot = Actions.AllNodes.First(a =>
					HypervisorsTagKey.Equals(a.Data.Tag));
				NTree<EvveVex.SmartDeployment.Engine.Model.Action> clientsRoot = Actions.AllNodes.First(a =>
					ClientsTagKey.Equals(a.Data.Tag));

				// Removing the previous dynamic nodes first keeps repeated builds from duplicating
				// per-task containers.
				ClearDynamicData(hostsRoot);
				ClearDynamicData(clientsRoot);

				// These pairs link a step tree to its action node. InsertMeta uses them to expand
				// fragments under the new containers.
				Tuple<NTree<Step>, NTree<EvveVex.SmartDeployment.Engine.Model.Action>> hypervisorMap = StepActionMap.First(a =>
					HypervisorsTag.Equals(a.Item2.Data.Tag));
				Tuple<NTree<Step>, NTree<EvveVex.SmartDeployment.Engine.Model.Action>> clientMap = StepActionMap.First(a =>
					ClientsTag.Equals(a.Item2.Data.Tag));

				foreach (DeploymentTask t in Configuration.Tasks) {
					// A per-iteration copy that the Where and First lambdas below capture.
					DeploymentTask task = t;
					NTree<EvveVex.SmartDeployment.Engine.Model.Action> hypervisorAction = hostsRoot.AddChild(new ContainerAction() {
						Name = task.Id,
						Title = task.VirtualMachineName
					});
					// Name and tag both take the task id, which identifies this task's node in the
					// tree.
					hypervisorAction.Name = task.Id;
					hypervisorAction.Data.Tag = task.Id;

					#region METAHERE
					InsertMeta(hypervisorMap, hypervisorAction, Resources.ProxmoxHypervisor_fragment);
					#endregion
					// The switches root comes from the fragment just inserted, so this lookup must
					// follow InsertMeta. It searches only this hypervisor's subtree.
					NTree<EvveVex.SmartDeployment.Engine.Model.Action> switchesRoot = hypervisorAction.AllNodes.First(s => SwitchesTagKey.Equals(s.Data.Tag));

					Tuple<NTree<Step>, NTree<EvveVex.SmartDeployment.Engine.Model.Action>> switchMap = StepActionMap.First(a =>
						a.Item2 == switchesRoot);

					#region ADDSWITCHES

					// Only bridges on this task's hypervisor get a switch container. The node's
					// name is the encoded bridge id, and its tag is the raw id.
					foreach (NetworkBridgeConfiguration networkBridge in Configuration.NetworkBridges.Where(nb => task.HypervisorId == nb.HypervisorId)) {
						string networkName = EncodeName(networkBridge.Id);
						NTree<EvveVex.SmartDeployment.Engine.Model.Action> switchAction = switchesRoot.AddChild(new ContainerAction() {
							Name = networkName,
							Title = networkBridge.Name
						});
						switchAction.Name = networkName;
						switchAction.Data.Tag = networkBridge.Id;

						#region METAHERE
						InsertMeta(switchMap, switchAction, Resources.ProxmoxNetworkBridge_fragment);
						#endregion
					}
					#endregion

					VirtualPortConfiguration[] ports = Configuration.VirtualPorts.Where(p => p.HypervisorId == task.HypervisorId).ToArray();
					NTree<EvveVex.SmartDeployment.Engine.Model.Action> adaptersRoot = hypervisorAction.AllNodes.First(s => HypervisorAdaptersTagKey.Equals(s.Data.Tag));
					NTree<EvveVex.SmartDeployment.Engine.Model.Action> hostAdaptersRoot = hypervisorAction.AllNodes.First(s => HypervisorHostAdaptersTagKey.Equals(s.Data.Tag));

					Tuple<NTree<Step>, NTree<EvveVex.SmartDeployment.Engine.Model.Action>> adapterMap = StepActionMap.First(a => a.Item2 == adaptersRoot);
					Tuple<NTree<Step>, NTree<EvveVex.SmartDeployment.Engine.Model.Action>> hostAdapterMap = StepActionMap.First(a => a.Item2 == hostAdaptersRoot);

					#region ADDADAPTERS
					foreach (VirtualPortConfiguration port in ports) {
						NTree<EvveVex.SmartDeployment.Engine.Model.Action> rootAdapter;
						Tuple<NTree<Step>, NTree<EvveVex.SmartDeployment.Engine.Model.Action>> mapAdapter;
						string innerMetaFragment;

						string networkName = EncodeName(port.Id);
						// The port's type picks both the parent root and the fragment. Any other
						// type throws, which aborts the whole build.
						if (port is VirtualMachinePortConfiguration) {
							rootAdapter = adaptersRoot;
							mapAdapter = adapterMap;
							innerMetaFragment = Resources.ProxmoxVmAdapter_fragment;
						} else if (port is HostPortConfiguration) {
							rootAdapter = hostAdaptersRoot;
							mapAdapter = hostAdapterMap;
							innerMetaFragment = Resources.ProxmoxHostPort_fragment;
						} else {
							throw new Exception($"UNKNOWN_PORT_TYPE {port.GetType()}");
						}

						NTree<EvveVex.SmartDeployment.Engine.Model.Action> adapterAction = rootAdapter.AddChild(new ContainerAction() {
							Name = networkName,
							Title = port.Name
						});
						adapterAction.Name = networkName;
						adapterAction.Data.Tag = port.Id;

						#region METAHERE
						InsertMeta(mapAdapter, adapterAction, innerMetaFragment);
						#endregion
					}
					#endregion

					// Each task also gets a matching client container, named and tagged with the
					// same task id as its hypervisor container.
					NTree<EvveVex.SmartDeployment.Engine.Model.Action> clientAction = clientsRoot.AddChild(new ContainerAction() {
						Name = task.Id,
						Title = task.VirtualMachineName
					});
					clientAction.Name = task.Id;
					clientAction.Data.Tag = task.Id;

					#region METAHERE
					InsertMeta(clientMap, clientAction, Resources.ProxmoxClient_fragment);
					#endregion
				}

			} finally {
				engine.EndTemplateChange(null, null);
			}
		}
		#endregion
	}
}
