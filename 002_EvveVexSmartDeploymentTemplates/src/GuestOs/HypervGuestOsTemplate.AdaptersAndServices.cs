/*
 * Binds named deployment actions to handlers that configure network adapters, iSCSI initiator
 * settings, the "Dcsx" Windows service and GPT disks on a Hyper-V host and its guest virtual
 * machine. Each Set* method passes an action key and one or two lambdas to SetMethod or
 * SetMethodWithCheck. Each handler finds the deployment task for its parent action and connects
 * either to the guest through VirtualMachineConnection or to the host through HostConnection,
 * which needs a cast to HypervDeploymentTask. It then fills in host and credential on an install
 * or prerequisite action, executes it and turns the outcome into an OperationActionResult. Some
 * handlers write results back into shared state (adapter IDs, the task's StorageServerId, the
 * hypervisor's initiator name) that later handlers read.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using EvveVex.Integrations.Common.Core;
using EvveVex.SmartDeployment.Actions;
using EvveVex.SmartDeployment.Actions.GuestOs;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Common;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Workflow;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate;
using EvveVex.SmartDeployment.Templates.Install;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    // Provides common actions to Windows guest OS templates.
    public abstract partial class HypervGuestOsTemplate<T> :
        GuestOsTemplate<T, HypervXmlConfigurationTemplate>
        where T : HypervGuestOsConfiguration<T>, new()
    {
        /// <summary>
        /// Registers a pair of lambdas for the guest adapter: the first applies the static network
        /// settings and the second checks them. The action runs against the guest VM connection and
        /// resolves the adapter on the task's hypervisor.
        /// </summary>
        protected virtual void SetConfigureEthernetAdapter(string actionKey)
        {
            SetMethodWithCheck(actionKey,
                parent =>
                {
                    var hostTask = GetActionHostTask(parent);
                    var virtualMachineAdapter = GetActionAdapter(hostTask.HypervisorId, parent);
                    // First throws if no configured network has exactly the adapter's NetworkName;
                    // string.Equals compares ordinally and is case-sensitive.
                    var network =
                        Configuration.Networks.First(n => n.Name.Equals(virtualMachineAdapter.NetworkName));
                    // A DHCP network has no static settings to push, so the apply step reports
                    // NotRequired rather than success.
                    if (network.UseDhcp)
                    {
                        // we are using DHCP on this network; there is nothing to do!
                        return OperationActionResult.NotRequired;
                    }
                    var connSettings = hostTask.VirtualMachineConnection;
                    // The port description is built by ConvertToPort from both the adapter and its
                    // network, so the check lambda below rebuilds it the same way to compare
                    // against the same target.
                    var configureAction = new NicInstallAction()
                    {
                        ComputerName = connSettings.Host,
                        Credential = connSettings.Credential,
                        __IdentifyByMAC = true,
                        HostPort = ConvertToPort(virtualMachineAdapter, network)
                    };
                    // Execute the action.
                    configureAction.Execute();
                    // Execute's return value is ignored here; the handler reports success whenever
                    // Execute returns without throwing.
                    return OperationActionResult.ResultSuccess;
                },
                parent =>
                {
                    var hostTask = GetActionHostTask(parent);
                    var virtualMachineAdapter = GetActionAdapter(hostTask.HypervisorId, parent);
                    var network =
                        Configuration.Networks.First(n => n.Name.Equals(virtualMachineAdapter.NetworkName));
                    // In the check step DHCP yields ResultSuccess, not NotRequired, so the check
                    // passes with nothing to verify.
                    if (network.UseDhcp)
                    {
                        // we using DHCP on this network; there is nothing to check!
                        return OperationActionResult.ResultSuccess;
                    }
                    var connSettings = hostTask.VirtualMachineConnection;
                    var checkAction = new NicPrerequisite()
                    {
                        ComputerName = connSettings.Host,
                        Credential = connSettings.Credential,
                        __IdentifyByMAC = true,
                        HostPort = ConvertToPort(virtualMachineAdapter, network)
                    };
                    // Execute the action.
                    var result = checkAction.Execute();
                    // Unlike the apply step, the check's outcome comes from the prerequisite's
                    // result state, mapped through FromResultState.
                    return FromResultState(result.State);
                });
        }
        
        /// <summary>
        /// Gives the guest adapter identified by the stored DeviceId the configured adapter Name,
        /// over the guest VM connection; it has no check lambda.
        /// </summary>
        protected virtual void SetRenameEthernetAdapter(string actionKey)
        {
            SetMethod(actionKey,
                (parent, e) =>
                {
                    var hostTask = GetActionHostTask(parent);
                    var virtualMachineAdapter = GetActionAdapter(hostTask.HypervisorId, parent);
                    var connSettings = hostTask.VirtualMachineConnection;
                    var renameAction = new RenameNetworkAdapter()
                    {
                        ComputerName = connSettings.Host,
                        Credential = connSettings.Credential,
                        DeviceId = virtualMachineAdapter.DeviceId,
                        AdapterName = virtualMachineAdapter.Name
                    };
                    // Execute the action.
                    renameAction.Execute();
                    return OperationActionResult.ResultSuccess;
                });
        }

        /// <summary>
        /// Creates a virtual host port on the Hyper-V host for the host adapter and records the
        /// identifiers it returns.
        /// </summary>
        protected virtual void SetCreateHostEthernetPort(string actionKey)
        {
            SetMethod(actionKey,
                (parent, e) =>
                {
                    // The cast throws InvalidCastException if the task is not a
                    // HypervDeploymentTask; the host-side handlers below all rely on it for
                    // HostConnection.
                    var hostTask = (HypervDeploymentTask) GetActionHostTask(parent);
                    var hostAdapter = GetActionHostAdapter(hostTask.HypervisorId, parent);
                    // The switch must match both the task's hypervisor and the adapter's
                    // VirtualSwitchId, so the same switch Id on another hypervisor is not picked;
                    // First throws when nothing matches.
                    var virtualSwitch = Configuration.VirtualSwitches.First(s =>
                        s.HypervisorId.Equals(hostTask.HypervisorId) &&
                        s.Id.Equals(hostAdapter.VirtualSwitchId));
                    var connSettings = hostTask.HostConnection;
                    var createAction = new CreateHypervVirtualHostPort()
                    {
                        ComputerName = connSettings.Host,
                        Credential = connSettings.Credential,
                        VirtualSwitchId = virtualSwitch.InventoryId,
                        DisplayName = hostAdapter.Name
                    };
                    // Execute the action.
                    var result = createAction.Execute();
                    // The new port's and adapter's identifiers are stored on the shared host
                    // adapter object, so later handlers such as the port configuration script can
                    // find it by DeviceId.
                    hostAdapter.InventoryId = result.Port.InstanceId;
                    hostAdapter.DeviceId = result.Adapter.DeviceId;
                    hostAdapter.MacAddress = result.Adapter.MacAddress;
                    // Runs after InventoryId is assigned, so ConnectionId receives the new port's
                    // InstanceId; swapping the two lines would copy the previous value.
                    hostAdapter.ConnectionId = hostAdapter.InventoryId;
                    return OperationActionResult.ResultSuccess;
                });
        }
        
        /// <summary>
        /// Runs the port configuration script on the host for the adapter named by its DeviceId,
        /// which the host-port creation handler stores on the adapter.
        /// </summary>
        protected virtual void SetRunHostPortConfigurationScript(string actionKey)
        {
            SetMethod(actionKey,
                (parent, e) =>
                {
                    var hostTask = (HypervDeploymentTask)GetActionHostTask(parent);
                    var hostAdapter = GetActionHostAdapter(hostTask.HypervisorId, parent);
                    var connSettings = hostTask.HostConnection;
                    // With __IdentifyByName false the action is given DeviceId. The log path is
                    // LogFolder joined with the host name plus a fixed suffix, e.g. host "hv01"
                    // gives "<LogFolder>\hv01_Set-iSCSIPortSettingsLog.txt".
                    var initiatorAction = new RunPortConfigurationScriptInstallAction()
                    {
                        ComputerName = connSettings.Host,
                        Credential = connSettings.Credential,
                        __IdentifyByName = false, // by Device Id is more unique
                        DeviceId = hostAdapter.DeviceId,
                        Embedded = true,
                        OutputFile = Path.Combine(Configuration.LogFolder,
                            connSettings.Host + "_Set-iSCSIPortSettingsLog.txt")
                    };
                    // Execute the action.
                    initiatorAction.Execute();
                    return OperationActionResult.ResultSuccess;
                });
        }
        
        /// <summary>
        /// Host-side twin of the guest adapter configuration: the same apply and check lambdas, but
        /// using the host adapter and HostConnection.
        /// </summary>
        protected virtual void SetConfigureHostEthernetAdapter(string actionKey)
        {
            SetMethodWithCheck(actionKey,
                parent =>
                {
                    var hostTask = (HypervDeploymentTask)GetActionHostTask(parent);
                    var hostAdapter = GetActionHostAdapter(hostTask.HypervisorId, parent);
                    var network =
                        Configuration.Networks.First(n => n.Name.Equals(hostAdapter.NetworkName));
                    // DHCP again short-circuits: NotRequired for the apply step here,
                    // ResultSuccess in the check below.
                    if (network.UseDhcp)
                    {
                        // we are using DHCP on this network, there is nothing to do!
                        return OperationActionResult.NotRequired;
                    }
                    var connSettings = hostTask.HostConnection;
                    var configureAction = new NicInstallAction()
                    {
                        ComputerName = connSettings.Host,
                        Credential = connSettings.Credential,
                        __IdentifyByMAC = true,
                        HostPort = ConvertToPort(hostAdapter, network)
                    };
                    // Execute the action.
                    configureAction.Execute();
                    // As in the guest version, only a completed Execute call is needed to report
                    // success.
                    return OperationActionResult.ResultSuccess;
                },
                parent =>
                {
                    var hostTask = (HypervDeploymentTask)GetActionHostTask(parent);
                    var hostAdapter = GetActionHostAdapter(hostTask.HypervisorId, parent);
                    var network =
                        Configuration.Networks.First(n => n.Name.Equals(hostAdapter.NetworkName));
                    if (network.UseDhcp)
                    {
                        // we are using DHCP on this network; there is nothing to check!
                        return OperationActionResult.ResultSuccess;
                    }
                    var connSettings = hostTask.HostConnection;
                    var checkAction = new NicPrerequisite()
                    {
                        ComputerName = connSettings.Host,
                        Credential = connSettings.Credential,
                        __IdentifyByMAC = true,
                        HostPort = ConvertToPort(hostAdapter, network)
                    };
                    // Execute the action.
                    var result = checkAction.Execute();
                    // The check result depends solely on the prerequisite's state as mapped by
                    // FromResultState.
                    return FromResultState(result.State);
                });
        }

        /// <summary>
        /// Pins the guest VM's iSCSI initiator IQN, gated by the PinVmInitiatorIqn configuration
        /// flag.
        /// </summary>
        protected virtual void SetPinVmInitiatorName(string actionKey)
        {
            SetMethod(actionKey,
                (parent, e) =>
                {
                    // When pinning is turned off the action reports NotRequired without contacting
                    // the guest.
                    if (!Configuration.PinVmInitiatorIqn)
                    {
                        return OperationActionResult.NotRequired;
                    }
                    // Here the plain task returned by GetActionHostTask suffices, because only the
                    // guest connection is needed.
                    var connSettings = GetActionHostTask(parent).VirtualMachineConnection;
                    // Execute the action.
                    var pinAction = new PinIscsiInitiatorIqnInstallAction
                    {
                        ComputerName = connSettings.Host,
                        Credential = connSettings.Credential
                    };
                    pinAction.Execute();
                    return OperationActionResult.ResultSuccess;
                });
        }
        
        /// <summary>
        /// Prepares GPT disks in the guest only when the configuration asks for automatic pool
        /// creation.
        /// </summary>
        protected virtual void SetPrepareGptDisks(string actionKey)
        {
            SetMethod(actionKey,
                (parent, e) =>
                {
                    if (!Configuration.AutoCreatePool)
                    {
                        return OperationActionResult.NotRequired;
                    }
                    var connSettings = GetActionHostTask(parent).VirtualMachineConnection;
                    // SkipDiskOnError is set, so a failure on one disk is passed over instead of
                    // failing the whole preparation.
                    var prepareAction =
                        new PrepareGptDisks()
                        {
                            ComputerName = connSettings.Host,
                            Credential = connSettings.Credential,
                            SkipDiskOnError = true
                        };
                    // Execute the action.
                    prepareAction.Execute();
                    return OperationActionResult.ResultSuccess;
                });
        }

        /// <summary>
        /// Stops the "Dcsx" service in the guest, allowing up to five minutes before the action
        /// times out.
        /// </summary>
        protected virtual void SetStopDcsxService(string actionKey)
        {
            SetMethod(actionKey,
                (parent, e) =>
                {
                    var connSettings = GetActionHostTask(parent).VirtualMachineConnection;
                    // Execute the action.
                    var stopAction = new StopWinServiceInstallAction()
                    {
                        ComputerName = connSettings.Host,
                        Credential = connSettings.Credential,
                        ServiceName = "Dcsx",
                        Timeout = TimeSpan.FromMinutes(5)
                    };
                    stopAction.Execute();
                    return OperationActionResult.ResultSuccess;
                });
        }

        /// <summary>
        /// Sets the password in the guest from the configured DcsAdminPassword.
        /// </summary>
        protected virtual void SetDcsAdminPassword(string actionKey)
        {
            SetMethod(actionKey,
                (parent, e) =>
                {
                    var connSettings = GetActionHostTask(parent).VirtualMachineConnection;
                    // ToUnsecureString turns the stored secure password into an ordinary string,
                    // because the install action takes a plain Password.
                    var password = Configuration.DcsAdminPassword.ToUnsecureString();
                    // Execute the action.
                    var passwordAction = new ExecutivePasswordInstallAction()
                    {
                        ComputerName = connSettings.Host,
                        Credential = connSettings.Credential,
                        Password = password 
                    };
                    passwordAction.Execute();
                    return OperationActionResult.ResultSuccess;
                });
        }
        
        /// <summary>
        /// Reboots the guest by delegating to InstallFragment.RebootMethod and returns its result
        /// unchanged, so that method decides success or failure.
        /// </summary>
        protected virtual void SetDcsxReboot(string actionKey)
        {
            SetMethod(actionKey,
                (parent, e) =>
                {
                    var connSettings = GetActionHostTask(parent).VirtualMachineConnection;
                    var configuration =
                        new RebootConfiguration { OperationalServer = connSettings };
                    return InstallFragment.RebootMethod(configuration);
                });
        }

        /// <summary>
        /// Switches the guest's "Dcsx" service to Automatic start mode; it does not start the
        /// service.
        /// </summary>
        protected virtual void SetDcsxServiceAutomaticStart(string actionKey)
        {
            SetMethod(actionKey,
                (parent, e) =>
                {
                    var connSettings = GetActionHostTask(parent).VirtualMachineConnection;
                    // Execute the action.
                    var setAction = new WinServiceStartModeInstallAction()
                    {
                        ComputerName = connSettings.Host,
                        Credential = connSettings.Credential,
                        ServiceName = "Dcsx",
                        StartMode = ServiceStartMode.Automatic
                    };
                    setAction.Execute();
                    return OperationActionResult.ResultSuccess;
                });
        }

        /// <summary>
        /// Queries the guest for its storage servers and stores the first one's Id on the
        /// deployment task for later actions.
        /// </summary>
        protected virtual void SetConnectStorageService(string actionKey)
        {
            SetMethod(actionKey,
                (parent, e) =>
                {
                    var hostTask = GetActionHostTask(parent);
                    var connSettings = hostTask.VirtualMachineConnection;
                    var infoAction = new CollectDataPrerequisite()
                    {
                        ComputerName = connSettings.Host,
                        Credential = connSettings.Credential,
                    };
                    // Execute the action.
                    var actionResult = infoAction.Execute();
                    // Only the first returned server is used; an empty Servers collection makes
                    // this indexer throw and the handler fail.
                    hostTask.StorageServerId = actionResult.Servers[0].Id;
                    return OperationActionResult.ResultSuccess;
                });
        }
        
        /// <summary>
        /// Starts the Microsoft iSCSI Initiator service ("MSiSCSI") on the Hyper-V host, not the
        /// guest, with a five-minute timeout.
        /// </summary>
        protected virtual void SetStartInitiatorService(string actionKey)
        {
            SetMethod(actionKey,
                (parent, e) =>
                {
                    var connSettings = ((HypervDeploymentTask) GetActionHostTask(parent)).HostConnection;
                    // Execute the action.
                    var startAction = new StartWinServiceInstallAction()
                    {
                        ComputerName = connSettings.Host,
                        Credential = connSettings.Credential,
                        ServiceName = "MSiSCSI",
                        Timeout = TimeSpan.FromMinutes(5)
                    };
                    startAction.Execute();
                    return OperationActionResult.ResultSuccess;
                });
        }
        
        /// <summary>
        /// Sets "MSiSCSI" on the host to start automatically, so it is running again after a host
        /// restart.
        /// </summary>
        protected virtual void SetInitiatorServiceStartupType(string actionKey)
        {
            SetMethod(actionKey,
                (parent, e) =>
                {
                    var connSettings = ((HypervDeploymentTask) GetActionHostTask(parent)).HostConnection;
                    // Execute the action.
                    var setAction = new WinServiceStartModeInstallAction()
                    {
                        ComputerName = connSettings.Host,
                        Credential = connSettings.Credential,
                        ServiceName = "MSiSCSI",
                        StartMode = ServiceStartMode.Automatic
                    };
                    setAction.Execute();
                    return OperationActionResult.ResultSuccess;
                });
        }
        
        /// <summary>
        /// Fills in the hypervisor's iSCSI initiator name in the configuration inventory when it is
        /// not already known.
        /// </summary>
        protected virtual void SetQueryInitiatorName(string actionKey)
        {
            SetMethod(actionKey,
                (parent, e) =>
                {
                    var task = (HypervDeploymentTask)GetActionHostTask(parent);
                    var inv = Configuration.Inventory.GetItem<Hypervisor>(task.HypervisorId);
                    // A null, empty or whitespace-only name counts as missing; any other value
                    // skips the query with NotRequired, so reruns do not overwrite it.
                    if (!String.IsNullOrWhiteSpace(inv.IscsiInitiatorName))
                    {
                        return OperationActionResult.NotRequired;
                    }
                    var connSettings = task.HostConnection;
                    // Execute the action.
                    var infoAction = new GetSystemInfoInstallAction()
                    {
                        ComputerName = connSettings.Host,
                        Credential = connSettings.Credential,
                    };
                    var actionResult = infoAction.Execute();
                    // The node name is written into the shared inventory item, so later handlers
                    // and later runs see it.
                    inv.IscsiInitiatorName = actionResult.IscsiNodeName;
                    return OperationActionResult.ResultSuccess;
                });
        }
        
        /// <summary>
        /// Host counterpart of the VM pin: pins the host's iSCSI initiator IQN only when
        /// PinHostInitiatorIqn is set, over HostConnection.
        /// </summary>
        protected virtual void SetPinHostInitiatorName(string actionKey)
        {
            SetMethod(actionKey,
                (parent, e) =>
                {
                    if (!Configuration.PinHostInitiatorIqn)
                    {
                        return OperationActionResult.NotRequired;
                    }
                    var connSettings = ((HypervDeploymentTask) GetActionHostTask(parent)).HostConnection;
                    // Execute the action.
                    var pinAction = new PinIscsiInitiatorIqnInstallAction
                    {
                        ComputerName = connSettings.Host,
                        Credential = connSettings.Credential
                    };
                    pinAction.Execute();
                    return OperationActionResult.ResultSuccess;
                });
        }
    }
}
