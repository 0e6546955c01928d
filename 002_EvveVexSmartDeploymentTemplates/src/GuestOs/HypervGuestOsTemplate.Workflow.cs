/*
 * Turns the Hyper-V configuration into a tree of container actions and attaches an executable
 * method to each named step of that tree. BuildWorkflow runs between StartTemplateChange and
 * EndTemplateChange. For each task, it adds one node under each of the hypervisors, clients and
 * SMP-nodes roots. It then expands each new node with InsertMeta, using the step fragment mapped
 * to its parent and a resource fragment. Under each hypervisor it adds child nodes for the
 * switches and ports that share the task's HypervisorId. SetHypervisorMethods and the smaller
 * setters then register step methods by key, formed as a node's NameKey plus "^" plus the step
 * name, and SetWriteTmyLog registers a file-copy step for the first task.
 */
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Workflow;
using EvveVex.SmartDeployment.Common;
using System;
using System.Linq;
using System.Xml.Serialization;
using Action = EvveVex.SmartDeployment.Engine.Model.Action;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public abstract partial class HypervGuestOsTemplate<T> : GuestOsTemplate<T, XmlTemplate.HypervXmlConfigurationTemplate>
        where T : HypervGuestOsConfiguration<T>, new()
    {
        /// <summary>
        /// Method responsible for building the generic guest deployment for a Hyper-V virtualization environment.
        /// </summary>
        protected virtual void BuildWorkflow()
        {
            // The cast comes before the try block, so if it fails, EndTemplateChange is never
            // called for a change that never started.
            var engine = (EngineBase)this.Engine;

            try
            {
                // Every structural edit below happens after this call, and the finally block
                // closes the change even when a lookup or an unknown port type throws.
                engine.StartTemplateChange();

                // Each of these roots is found by Name, and First throws if the actions tree has
                // no node with that name.
                var hostsRoot = this.Actions.AllNodes.First(n => EvveVex.SmartDeployment.Engine.Model.ActionsTemplate.HypervisorsKey.Equals(n.Name));
                var clientsRoot = this.Actions.AllNodes.First(n => ClientsKey.Equals(n.Name));
                var smpNodesRoot = this.Actions.AllNodes.First(n => SmpNodesKey.Equals(n.Name));

                // ClearDynamicData is called on each root before any task nodes are added under
                // it.
                ClearDynamicData(hostsRoot);
                ClearDynamicData(clientsRoot);
                ClearDynamicData(smpNodesRoot);

                // StepActionMap pairs a step tree (Item1) with an action node (Item2). Each of
                // these lookups picks the pair whose action node is the root found above, so
                // InsertMeta can later expand new children with that root's step fragment.
                var hypervisorFragment = StepActionMap.First(m => m.Item2 == hostsRoot);
                var clientsFragment = StepActionMap.First(m => m.Item2 == clientsRoot);
                var smpNodesFragment = StepActionMap.First(m => m.Item2 == smpNodesRoot);

                foreach (var task in Configuration.Tasks)
                {
                    // Local copy of the task used by the Where filters below, which run within the
                    // same iteration.
                    var taskFragment = task;

                    // The hypervisor node is keyed by the task Id, not by a hypervisor id, so two
                    // tasks always produce two separate hypervisor nodes.
                    var hypervisor = hostsRoot.AddChild(new ContainerAction
                    {
                        Name = taskFragment.Id,
                        Title = taskFragment.VirtualMachineName
                    });

                    // The tree node's Name and Data.Tag are set to the task Id as well, after the
                    // ContainerAction is added.
                    hypervisor.Name = taskFragment.Id;
                    hypervisor.Data.Tag = taskFragment.Id;

                    // The lookups that follow search this node's subtree for the switches, ports,
                    // adapters and host-ports nodes. They run after InsertMeta, and First throws
                    // if any of them is absent.
                    InsertMeta(hypervisorFragment, hypervisor, Resources.Hypervisor_fragment);

                    var switchesRoot = hypervisor.AllNodes.First(n => switches.Equals(n.Name));
                    var switchFragment = StepActionMap.First(m => m.Item2 == switchesRoot);

                    // Switches are filtered by the task's HypervisorId. If tasks A and B both name
                    // hypervisor H, which has switch S, then S is added once under A's node and
                    // once under B's node.
                    foreach (var sw in Configuration.VirtualSwitches.Where(c => taskFragment.HypervisorId.Equals(c.HypervisorId)))
                    {
                        // The encoded Id becomes the node Name, while Data.Tag keeps the raw Id.
                        var name = EncodeName(sw.Id);

                        var vswitch = switchesRoot.AddChild(new ContainerAction
                        {
                            Name = name,
                            Title = sw.Name
                        });

                        vswitch.Name = name;
                        vswitch.Data.Tag = sw.Id;

                        InsertMeta(switchFragment, vswitch, Resources.VirtualSwitch_fragment);
                    }

                    // The matching ports are collected into an array once, before the loop that
                    // adds their nodes.
                    var virtualMachinePorts = Configuration.VirtualPorts.Where(c => taskFragment.HypervisorId.Equals(c.HypervisorId)).ToArray();

                    var portsRoot = hypervisor.AllNodes.First(n => ports.Equals(n.Name));
                    var adaptersRoot = hypervisor.AllNodes.First(n => adapters.Equals(n.Name));
                    var hostAdaptersRoot = hypervisor.AllNodes.First(n => EvveVex.SmartDeployment.Engine.Model.ActionsTemplate.HostPorts.Equals(n.Name));

                    var virtualMachineInsertionPointFragment = StepActionMap.First(m => m.Item2 == portsRoot);
                    var adapterInsertionPointFragment = StepActionMap.First(m => m.Item2 == adaptersRoot);
                    var hostAdapterInsertionPointFragment = StepActionMap.First(m => m.Item2 == hostAdaptersRoot);

                    // Each port adds an adapter node, and a VM port also adds a port node. For VM
                    // port P1, a node named EncodeName(P1.Id) goes under ports, and a node with
                    // the same name goes under adapters.
                    foreach (var port in virtualMachinePorts)
                    {
                        var name = EncodeName(port.Id);

                        NTree<Action> associatedAdaptersRoot;
                        Tuple<NTree<Step>, NTree<Action>> associatedInsertionPointStep;
                        string associatedMetaAction;

                        // VM ports and host ports differ only in their parent node, step fragment
                        // and resource fragment, so the branch chooses those three values and the
                        // adapter is added once after it.
                        if (port is VirtualMachinePortConfiguration)
                        {
                            var vport = portsRoot.AddChild(new ContainerAction
                            {
                                Name = name,
                                Title = port.Name
                            });

                            vport.Name = name;
                            vport.Data.Tag = port.Id;

                            InsertMeta(virtualMachineInsertionPointFragment, vport, Resources.VmPort_fragment);

                            associatedAdaptersRoot = adaptersRoot;
                            associatedInsertionPointStep = adapterInsertionPointFragment;
                            associatedMetaAction = Resources.VmAdapter_fragment;
                        }
                        else if (port is HostPortConfiguration)
                        {
                            // A host port adds no node under ports. It adds only an adapter under
                            // the host-ports root, expanded with the host-port fragment.
                            associatedAdaptersRoot = hostAdaptersRoot;
                            associatedInsertionPointStep = hostAdapterInsertionPointFragment;
                            associatedMetaAction = Resources.HostPort_fragment;
                        }
                        else
                        {
                            // Any other port type stops the build, and the finally block still
                            // calls EndTemplateChange.
                            throw new Exception(string.Format("UNKNOWN_PORT_TYPE {0}", port.GetType()));
                        }

                        var adapter = associatedAdaptersRoot.AddChild(new ContainerAction
                        {
                            Name = name,
                            Title = port.Name
                        });

                        adapter.Name = name;
                        adapter.Data.Tag = port.Id;

                        InsertMeta(associatedInsertionPointStep, adapter, associatedMetaAction);
                    }

                    // The client node for each task is keyed and tagged by the task Id, matching
                    // that task's hypervisor node.
                    var client = clientsRoot.AddChild(new ContainerAction
                    {
                        Name = taskFragment.Id,
                        Title = taskFragment.VirtualMachineName
                    });

                    client.Name = taskFragment.Id;
                    client.Data.Tag = taskFragment.Id;

                    InsertMeta(clientsFragment, client, Resources.Client_fragment);

                    // The SMP node shares the task Id as its key but is titled with the
                    // HypervisorId instead of the VM name.
                    var smpNode = smpNodesRoot.AddChild(new ContainerAction
                    {
                        Name = taskFragment.Id,
                        Title = taskFragment.HypervisorId
                    });

                    smpNode.Name = taskFragment.Id;
                    smpNode.Data.Tag = taskFragment.Id;

                    InsertMeta(smpNodesFragment, smpNode, Resources.SmpNode_fragment);
                }
            }
            finally
            {
                // Always pairs with StartTemplateChange, even when the build throws partway
                // through.
                engine.EndTemplateChange();
            }
        }

        /// <summary>
        /// Configures a Hyper-V executor node with the appropriate state methods to satisfy the requirements of a Hyper-V guest deployment.
        /// </summary>
        protected virtual void SetHypervisorMethods(NTree<Action> action)
        {
            // NameKey is the prefix of every step key registered below. Each setter receives
            // NameKey + "^" + step name and attaches its method to that step of this hypervisor
            // node.
            var host = action.NameKey;

            SetHostFeatures(host + "^HostFeatures");
            SetSmpMethods(host + "^Smp");
            SetWikMethods(host + "^Wik");
            SetPrepareStorage(host + "^PrepareStorage");
            SetCreateAutounattendIso(host + "^CreateAutounattendIso");
            SetValidateSysprepIsoCache(host + "^ValidateSysprepIsoCache");
            SetUploadSysprepIso(host + "^UploadSysprepIso");
            SetUploadAutounattendIso(host + "^UploadAutounattendIso");
            SetCreateSystemVirtualHardDisk(host + "^CreateSystemVirtualHardDisk");
            SetCreateVirtualMachine(host + "^CreateVirtualMachine");
            SetAddSystemScsiController(host + "^AddSystemScsiController");
            SetAddSystemDiskDrive(host + "^AddSystemDiskDrive");
            SetAddSystemVirtualHardDisk(host + "^AddSystemVirtualHardDisk");
            SetAddSysprepDvdDrive(host + "^AddSysprepDvdDrive");
            SetMountSysprepIsoDisk(host + "^MountSysprepIsoDisk");
            SetAddAutounattendDvdDrive(host + "^AddAutounattendDvdDrive");
            SetMountAutounattendIsoDisk(host + "^MountAutounattendIsoDisk");
            SetAddStorageScsiControllers(host + "^AddStorageScsiControllers");
            SetAddStoragePhysicalDisks(host + "^AddStoragePhysicalDisks");
            SetStartVirtualMachine(host + "^StartVirtualMachine");
            SetQueryEthernetPortResources(host + "^QueryEthernetPortResources");
            SetTurnOffVirtualMachine(host + "^TurnOffVirtualMachine");
            SetConfigureStaticMacAddresses(host + "^ConfigureStaticMacAddresses");
            // The StartVirtualMachine setter is registered a second time under
            // StartVirtualMachine2, so one implementation serves two separate steps.
            SetStartVirtualMachine(host + "^StartVirtualMachine2");
            SetWaitOsDeployment(host + "^WaitOsDeployment");
            SetConnectVirtualMachine(host + "^ConnectVirtualMachine");
            SetVmCurrentTimeZone(host + "^SetVmCurrentTimeZone");
            SetQueryVirtualAdapters(host + "^QueryVirtualAdapters");
            SetPinVmInitiatorName(host + "^PinVmInitiatorName");
            SetPrepareGptDisks(host + "^PrepareGptDisks");
            SetStopDcsxService(host + "^StopDcsxService");
            SetDcsAdminPassword(host + "^SetDcsAdminPassword");
            SetDcsxReboot(host + "^DcsxReboot");
            SetDcsxServiceAutomaticStart(host + "^DcsxServiceAutomaticStart");
            SetConnectStorageService(host + "^ConnectStorageService");
            SetStartInitiatorService(host + "^StartInitiatorService");
            SetInitiatorServiceStartupType(host + "^SetInitiatorServiceStartupType");
            SetQueryInitiatorName(host + "^QueryInitiatorName");
            SetPinHostInitiatorName(host + "^PinHostInitiatorName");
            SetActivatePowerPlan(host + "^ActivatePowerPlan");
            SetUnmountIsoImages(host + "^UnmountIsoImages");
            SetRemoveDvdDrives(host + "^RemoveDvdDrives");
            SetDeleteIsoImages(host + "^DeleteIsoImages");
            SetClearTempDirectory(host + "^ClearTempDirectory");

            // Subtrees are found by Data.Tag here, whereas BuildWorkflow located them by Name.
            // First throws if a tag is missing, and each child of the subtree gets its own
            // per-node setters.
            foreach (var vswitch in action.AllNodes.First(n => VirtualSwitchesTag.Equals(n.Data.Tag)).Children)
            {
                SetVirtualSwitchMethods(vswitch);
            }

            // Port nodes exist only for VM ports, while host ports are handled through the
            // host-adapter subtree below.
            foreach (var vport in action.AllNodes.First(n => PortsTag.Equals(n.Data.Tag)).Children)
            {
                SetPortMethods(vport);
            }

            foreach (var vadapter in action.AllNodes.First(n => AdaptersTag.Equals(n.Data.Tag)).Children)
            {
                SetAdapterMethods(vadapter);
            }

            foreach (var hadapter in action.AllNodes.First(n => HostAdaptersTag.Equals(n.Data.Tag)).Children)
            {
                SetHostAdapterMethods(hadapter);
            }
        }

        /// <summary>
        /// Sets the method that distributes the TMY data file to the virtual machine of the first task, when the upload is enabled.
        /// </summary>
        private void SetWriteTmyLog(string actionKey)
        {
            // The delegate runs when the step executes, and its return value (Skipped, Failure or
            // Success) is the step's result.
            SetMethod(actionKey, (parent, e) =>
            {
                // When upload is disabled, the step reports Skipped and copies nothing.
                if (!Configuration.UploadTmyData)
                    return OperationActionResult.Skipped;

                // Only the first task's VM receives the file. Tasks[0] throws if the configuration
                // has no tasks.
                var connectionData = Configuration.Tasks[0].VirtualMachineConnection;

                var distributeFileAction = new DistributeFileInstallAction()
                {
                    ComputerName = connectionData.Host,
                    Credential = connectionData.Credential,
                    DestinationPath = Configuration.TmyDataDestinationFilePath,
                    SourcePath = Configuration.TmyDataSourceFilePath,
                };

                // A failed copy is not rethrown. The full exception is written to the log, its
                // message is stored in parent.Details, and the step returns Failure.
                try
                {
                    distributeFileAction.Execute();
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                    parent.Details = ex.Message;
                    return OperationActionResult.Failure;
                }
                return OperationActionResult.Success;

            });
        }

        /// <summary>
        /// Configures a Hyper-V virtual switch node with the appropriate state methods to satisfy the requirements of a Hyper-V guest deployment.
        /// </summary>
        protected virtual void SetVirtualSwitchMethods(NTree<Action> action)
        {
            // A switch node has a single step, and its key is built the same way as the hypervisor
            // keys.
            var node = action.NameKey;

            SetCreateVirtualSwitch(node + "^CreateVirtualSwitch");
        }

        /// <summary>
        /// Configures a Hyper-V virtual port node with the appropriate state methods to satisfy the requirements of a Hyper-V guest deployment.
        /// </summary>
        protected virtual void SetPortMethods(NTree<Action> action)
        {
            // The same SetEthernetPortBandwidthWeight setter is also registered for host adapters,
            // under that adapter's own key.
            var node = action.NameKey;

            SetAddEthernetPort(node + "^AddEthernetPort");
            SetConnectEthernetPort(node + "^ConnectEthernetPort");
            SetEthernetPortBandwidthWeight(node + "^SetEthernetPortBandwidthWeight");
        }

        /// <summary>
        /// Configures a Hyper-V guest adapter node with the appropriate state methods to satisfy the requirements of a Hyper-V guest deployment.
        /// </summary>
        protected virtual void SetAdapterMethods(NTree<Action> action)
        {
            // Guest adapter nodes come from VM ports and receive three steps: rename, script run
            // and configuration.
            var node = action.NameKey;

            SetRenameEthernetAdapter(node + "^RenameEthernetAdapter");
            SetRunPortConfigurationScript(node + "^RunPortConfigurationScript");
            SetConfigureEthernetAdapter(node + "^ConfigureEthernetAdapter");
        }

        /// <summary>
        /// Configures a Hyper-V host adapter node with the appropriate state methods to satisfy the requirements of a Hyper-V guest deployment.
        /// </summary>
        protected virtual void SetHostAdapterMethods(NTree<Action> action)
        {
            // Host adapter nodes come from host ports. Their first step creates the host Ethernet
            // port, since no separate port node exists for them.
            var node = action.NameKey;

            SetCreateHostEthernetPort(node + "^CreateHostEthernetPort");
            SetEthernetPortBandwidthWeight(node + "^SetEthernetPortBandwidthWeight");
            SetRunHostPortConfigurationScript(node + "^RunHostPortConfigurationScript");
            SetConfigureHostEthernetAdapter(node + "^ConfigureHostEthernetAdapter");
        }
    }
}
