using EvveVex.Executive;
using EvveVex.Integrations.Common.Net;
using EvveVex.SmartDeployment.Actions.GuestOs;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.Update;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Common;
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs;
using System;
using System.IO;
using System.Linq;
using EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.Config;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    /// <summary>
    /// Abstract <see cref="GuestOsTemplate{TGuestOsConfiguration}"/> for HyperV Hypervisors.
    /// Includes supporting methods for HyperV Hypervisor and SANsymphony Storage.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract partial class HypervGuestOsTemplate<T> 
        : GuestOsTemplate<T, HypervXmlConfigurationTemplate>
        where T : HypervGuestOsConfiguration<T>, new()
    {
        /// <summary>
        /// Define the Method for the removal of the mounted Iso files on the <see cref="DeploymentTask"/>s that require the files.
        /// </summary>
        /// <param name="actionKey">
        /// The ActionKey of the <see cref="OperationAction"/>.
        /// </param>
        protected virtual void
            SetUnmountIsoImages(
            string actionKey)
        {
            SetMethod(
                 actionKey,
                 (
                    OperationAction parent,
                    ActionResultArguments e) =>
                 {
                     // The cast assumes the action's host task is a HypervDeploymentTask. Any
                     // other type throws InvalidCastException before the try block.
                     var task = (HypervDeploymentTask)GetActionHostTask(parent);
                     var connectionData = task.HostConnection;

                     // This removes the media disks (DvdDiskId) from the virtual machine. The DVD
                     // drives themselves (DvdDriveId) are removed by a separate step.
                     var action = new RemoveHypervVirtualMachineResource
                     {
                         ComputerName = connectionData.Host,
                         Credential = connectionData.Credential,
                         VirtualMachineId = task.VirtualMachineId,
                         Resources = new[] { task.AutounattendDvdDiskId, task.SysprepDvdDiskId }
                     };

                     try
                     {
                         //  Execute Action.
                         action.Execute();
                     }
                     catch (Exception ex)
                     {
                         parent.Details = ex.Message;
                         // Any failure is turned into SlipstreamFailure with the exception message
                         // in Details, rather than being allowed to propagate.
                         return OperationActionResult.SlipstreamFailure;
                     }

                     return OperationActionResult.Success;
                 });
        }

        /// <summary>
        /// Define the Method for the removal of the dvd drives attached to the <see cref="DeploymentTask"/>s that require the files.
        /// </summary>
        /// <param name="actionKey">
        /// The ActionKey of the <see cref="OperationAction"/>.
        /// </param>
        protected virtual void
            SetRemoveDvdDrives(
            string actionKey)
        {
            SetMethod(
                 actionKey,
                 (
                    OperationAction parent,
                    ActionResultArguments e) =>
                 {
                     // Like unmounting, this relies on the host task being a HypervDeploymentTask.
                     var task = (HypervDeploymentTask)GetActionHostTask(parent);
                     var connectionData = task.HostConnection;

                     // This removes the autounattend and sysprep DVD drives by their drive Ids, as
                     // opposed to the disk Ids used when unmounting.
                     var action = new RemoveHypervVirtualMachineResource
                     {
                         ComputerName = connectionData.Host,
                         Credential = connectionData.Credential,
                         VirtualMachineId = task.VirtualMachineId,
                         Resources = new[] { task.AutounattendDvdDriveId, task.SysprepDvdDriveId }
                     };

                     try
                     {
                         //  Execute Action.
                         action.Execute();
                     }
                     catch (Exception ex)
                     {
                         parent.Details = ex.Message;
                         // Failures are reported the same way as when unmounting: the exception
                         // message goes into Details and the result is SlipstreamFailure.
                         return OperationActionResult.SlipstreamFailure;
                     }

                     return OperationActionResult.Success;
                 });
        }

        /// <summary>
        /// Define the Method for the Deletion of the Iso Images on the <see cref="HypervDeploymentTask"/>s that require the copy.
        /// </summary>
        /// <param name="actionKey">
        /// The ActionKey of the <see cref="OperationAction"/>.
        /// </param>
        protected virtual void
            SetDeleteIsoImages(
            string actionKey)
        {
            SetMethod(
                 actionKey,
                 (
                    OperationAction parent,
                    ActionResultArguments e) =>
                 {
                     var task = (HypervDeploymentTask)GetActionHostTask(parent);
                     var connectionData = task.HostConnection;
                     // Only the autounattend ISO is deleted here.
                     var paths = new[]
                     {
                        task.AutounattendIsoPath,
                     };

                     try
                     {
                         foreach (var path in paths)
                         {
                             // DeleteDirectoryIfEmpty also removes the containing folder once it
                             // holds no other files. The first failing path stops the loop and is
                             // reported as SlipstreamFailure.
                             var action = new EvveVex.SmartDeployment.Actions.Installation.DeleteFileInstallAction()
                             {
                                 ComputerName = connectionData.Host,
                                 Credential = connectionData.Credential,
                                 Path = path,
                                 DeleteDirectoryIfEmpty = true
                             };

                             //  Execute Action.
                             action.Execute();
                         }
                     }
                     catch (Exception ex)
                     {
                         parent.Details = ex.Message;
                         return OperationActionResult.SlipstreamFailure;
                     }

                     return OperationActionResult.Success;
                 });
        }

        /// <summary>
        /// Define the Method for the Deletion of the temp directory.
        /// </summary>
        /// <param name="actionKey">
        /// The ActionKey of the <see cref="OperationAction"/>.
        /// </param>
        protected virtual void
            SetClearTempDirectory(
            string actionKey)
        {
            SetMethod(
                 actionKey,
                 (
                    OperationAction parent,
                    ActionResultArguments e) =>
                 {
                     // The whole temp directory is deleted recursively. A directory that is
                     // already missing throws and is reported as SlipstreamFailure, not Success.
                     var task = GetActionHostTask(parent);
                     try
                     {
                         //  Execute Action.
                         Directory.Delete(task.TempDirectory, true);
                     }
                     catch (Exception ex)
                     {
                         parent.Details = ex.Message;
                         return OperationActionResult.SlipstreamFailure;
                     }

                     return OperationActionResult.Success;
                 });
        }

        /// <summary>
        /// Define the method for the Hvsan connection.
        /// </summary>
        /// <param name="actionKey">
        /// The ActionKey of the <see cref="OperationAction"/>.
        /// </param>
        protected virtual void
            SetHvsanConnect(
            string actionKey)
        {
            // The connection logic lives in HvsanConnectMethod, so subclasses can reuse or
            // override it.
            SetMethod(
                 actionKey,
                 HvsanConnectMethod);
        }

        /// <summary>
        /// Define the Method for the creation of the server group.
        /// </summary>
        /// <param name="actionKey">
        /// The ActionKey of the <see cref="OperationAction"/>.
        /// </param>
        protected virtual void
            SetCreateServerGroup(
            string actionKey)
        {
            SetMethod(
                 actionKey,
                 (
                    OperationAction parent,
                    ActionResultArguments e) =>
                 {
                     var connectionData = Configuration.ServerGroupConnection;

                     // Each task whose virtual machine host differs from the server group host,
                     // compared ignoring case, is paired to the server group host. The server
                     // group host is left out because it cannot be paired with itself. The query
                     // is lazy and builds its actions only during the foreach below.
                     var actions = Configuration
                        .Tasks
                        .Where(task => !task
                        .VirtualMachineConnection
                        .Host
                        .Equals(connectionData.Host, StringComparison.OrdinalIgnoreCase))
                        .Select(task =>
                        {
                            var action = new PairInstallAction
                            {
                                ComputerName = connectionData.Host,
                                Credential = connectionData.Credential,
                                DisableLogin = true, //  Do not supply  credentials for the other servers.
                                Partner = task.VirtualMachineConnection.Host
                            };

                            return action;
                        });

                     //  Execute Action.
                     foreach (var action in actions)
                     {
                         // Actions run one at a time with no try/catch. The first failing pairing
                         // throws out of this method, and later partners are not paired. If no
                         // other tasks exist, nothing runs and the step still reports Success.
                         action.Execute();
                     }

                     return OperationActionResult.Success;
                 });
        }

        /// <summary>
        /// Define the Method for the Recovery speed.
        /// </summary>
        /// <param name="actionKey">
        /// The ActionKey of the <see cref="OperationAction"/>.
        /// </param>
        protected virtual void
            SetRecoverySpeed(
            string actionKey)
        {
            SetMethod(
                 actionKey,
                 (
                    OperationAction parent,
                    ActionResultArguments e) =>
                 {
                     var connectionData = Configuration.ServerGroupConnection;

                     // The recovery speed is a fixed value sent to the server group host.
                     // Exceptions are not caught and propagate to the caller.
                     var server = new RecoverySpeedInstallAction()
                     {
                         ComputerName = connectionData.Host,
                         Credential = connectionData.Credential,
                         Speed = 64
                     };

                     //  Execute Action.
                     server.Execute();

                     return OperationActionResult.Success;
                 });
        }

        /// <summary>
        /// Define the Method for the SANsymphony Server Port Wait.
        /// </summary>
        /// <param name="actionKey">
        /// The ActionKey of the <see cref="OperationAction"/>.
        /// </param>
        protected virtual void
            SetWaitPorts(
            string actionKey)
        {
            SetMethod(
                 actionKey,
                 (
                    OperationAction parent,
                    ActionResultArguments e) =>
                 {
                     // All storage actions are sent to the single server group connection,
                     // whichever task owns the ports.
                     var connectionData = Configuration.ServerGroupConnection;

                     foreach (var task in Configuration.Tasks)
                     {
                         // Only VirtualMachinePortConfiguration entries on this task's hypervisor
                         // are checked. Their MAC addresses, formatted by ToPrefixHyphenString,
                         // are the physical port names the server group is expected to report.
                         var ports = Configuration
                        .VirtualPorts
                        .OfType<VirtualMachinePortConfiguration>()
                        .Where(p => p.HypervisorId.Equals(task.HypervisorId))
                        .ToArray();

                         //  Define action
                         var action = new PortPresentedPrerequisite
                         {
                             ComputerName = connectionData.Host,
                             Credential = connectionData.Credential,
                             PhysicalNameList = ports
                            .Select(p => p.MacAddress.ToPrefixHyphenString())
                            .ToArray()
                         };

                         var result = action.Execute();
                         // The loop stops at the first hypervisor with missing ports and reports
                         // PrerequisiteFailure, so later tasks are not checked in that run. The
                         // missing port names are joined with commas into the details message.
                         if (result.State != EvveVex.SmartDeployment.Common.Entity.ResultState.Success)
                         {
                             parent.Details = string.Format(
                                BaseOsResources.PortsNotInstalled,
                                string.Join(",", result.MissingPorts));

                             return OperationActionResult.PrerequisiteFailure;
                         }
                     }

                     return OperationActionResult.Success;
                 });
        }

        /// <summary>
        /// Define the Method for the changing of the SANsymphony Server Port Names.
        /// </summary>
        /// <param name="actionKey">
        /// The ActionKey of the <see cref="OperationAction"/>.
        /// </param>
        protected virtual void
            SetPortNames(
            string actionKey)
        {
            SetMethod(
                 actionKey,
                 (
                    OperationAction parent,
                    ActionResultArguments e) =>
                 {
                     var connectionData = Configuration.ServerGroupConnection;

                     foreach (var task in Configuration.Tasks)
                     {
                         // Ports are matched to this task by HypervisorId and are renamed using
                         // the same MAC-based physical name as in the port wait step. That step
                         // must have succeeded first, or the names may not resolve on the server.
                         // Inside the loop, First throws if no network has the port's NetworkName.
                         // PortDescriptionMap throws KeyNotFoundException if it lacks that network
                         // type. There is no try/catch, so either error ends the step.
                         var ports = Configuration
                        .VirtualPorts
                        .OfType<VirtualMachinePortConfiguration>()
                        .Where(a => a.HypervisorId.Equals(task.HypervisorId))
                        .ToArray();

                         //  Step through each port.
                         for (var i = 0; i < ports.Length; i++)
                         {
                             //  Get the Port.
                             var port = ports[i];

                             //  Find the Configuration for the Port
                             var networkConfiguration =
                                    Configuration
                                    .Networks
                                    .First(n => n.Name.Equals(port.NetworkName));

                             //  Define action.
                             var action = new ServerPortNameInstallAction()
                             {
                                 ComputerName = connectionData.Host,
                                 Credential = connectionData.Credential,
                                 PhysicalName = port.MacAddress.ToPrefixHyphenString(),
                                 Alias = port.Name,
                                 Description = Configuration.PortDescriptionMap[networkConfiguration.NetworkType]
                             };

                             //  Execute Action.
                             action.Execute();
                         }
                     }

                     return OperationActionResult.Success;
                 });
        }

        /// <summary>
        /// Define the Method for the modifying of the port IQN.
        /// </summary>
        /// <param name="actionKey">
        /// The ActionKey of the <see cref="OperationAction"/>.
        /// </param>
        protected virtual void
            SetPortIqn(
            string actionKey)
        {
            // The IQN logic lives in RegisterServerPortIqnsMethod.
            SetMethod(
                actionKey,
                RegisterServerPortIqnsMethod);
        }

        /// <summary>
        /// Define the Method for the modifying of the port roles.
        /// </summary>
        /// <param name="actionKey">
        /// The ActionKey of the <see cref="OperationAction"/>.
        /// </param>
        protected virtual void
            SetPortRoles(
            string actionKey)
        {
            SetMethod(
                 actionKey,
                 (
                    OperationAction parent,
                    ActionResultArguments e) =>
                 {
                     var connectionData = Configuration.ServerGroupConnection;

                     foreach (var task in Configuration.Tasks)
                     {
                         // This selects ports the same way as the port name step. Each port's role
                         // comes from PortRoleMap, keyed by its network's type. A missing network
                         // name or map key throws and stops the remaining ports.
                         var ports = Configuration
                        .VirtualPorts
                        .OfType<VirtualMachinePortConfiguration>()
                        .Where(a => a.HypervisorId.Equals(task.HypervisorId))
                        .ToArray();

                         //  Step through each port.
                         for (var i = 0; i < ports.Length; i++)
                         {
                             //  Get the Port.
                             var port = ports[i];

                             //  Find the Configuration for the Port
                             var networkConfiguration =
                                    Configuration
                                    .Networks
                                    .First(n => n.Name.Equals(port.NetworkName));

                             //  Define action.
                             var action = new ServerPortRoleInstallAction()
                             {
                                 ComputerName = connectionData.Host,
                                 Credential = connectionData.Credential,
                                 PhysicalName = port.MacAddress.ToPrefixHyphenString(),
                                 PortRole = Configuration.PortRoleMap[networkConfiguration.NetworkType]
                             };

                             //  Execute Action.
                             action.Execute();
                         }
                     }

                     return OperationActionResult.Success;
                 });
        }

        /// <summary>
        /// Define the Method for connecting the mirror SANsymphony Ports.
        /// </summary>
        /// <param name="actionKey">
        /// The ActionKey of the <see cref="OperationAction"/>.
        /// </param>
        protected virtual void
            SetConnectMirrorPorts(
            string actionKey)
        {
            SetMethod(
                 actionKey,
                 (
                    OperationAction parent,
                    ActionResultArguments e) =>
                 {
                     // The mirror ports, backup folder and pool steps act on the storage server of
                     // the client task tied to this action. They rely on StorageServerId already
                     // being set on that task.
                     var hvsanData = GetActionClientTask(parent);
                     var connectionData = Configuration.ServerGroupConnection;

                     //  Define action.
                     var action = new ConnectMirrorPortsAction()
                     {
                         ComputerName = connectionData.Host,
                         Credential = connectionData.Credential,
                         ServerId = hvsanData.StorageServerId
                     };

                     //  Execute Action.
                     action.Execute();

                     return OperationActionResult.Success;
                 });
        }

        /// <summary>
        /// Define the Method for the creation of the Disk Pool.
        /// </summary>
        /// <param name="actionKey">
        /// The ActionKey of the <see cref="OperationAction"/>.
        /// </param>
        protected virtual void
            SetCreateDiskPool(
            string actionKey)
        {
            SetMethod(
                 actionKey,
                 (
                    OperationAction parent,
                    ActionResultArguments e) =>
                 {
                     // When automatic pool creation is off, the step reports Cancelled rather than
                     // Success, so no pool is created on this server.
                     if (Configuration.AutoCreatePool == false)
                     {
                         return OperationActionResult.Cancelled;
                     }

                     // The pool is created on the server given by the client task's ComputerName,
                     // while the request is sent to the server group host.
                     var hvsanData = GetActionClientTask(parent);
                     var connectionData = Configuration.ServerGroupConnection;

                     //  Define action.
                     var action = new PoolInstallAction()
                     {
                         ComputerName = connectionData.Host,
                         Credential = connectionData.Credential,
                         ServerName = hvsanData.ComputerName,
                     };

                     //  Execute Action.
                     action.Execute();

                     return OperationActionResult.Success;
                 });
        }

        /// <summary>
        /// Define the Method for the creation of the configuration backup folder (if required).
        /// </summary>
        /// <param name="actionKey">
        /// The ActionKey of the <see cref="OperationAction"/>.
        /// </param>
        protected virtual void
            SetBackupFolder(
            string actionKey)
        {
            SetMethod(
                 actionKey,
                 (
                    OperationAction parent,
                    ActionResultArguments e) =>
                 {
                     var hvsanData = GetActionClientTask(parent);
                     var connectionData = Configuration.ServerGroupConnection;

                     //  Define action.
                     var action = new BackupPrerequisite()
                     {
                         ComputerName = connectionData.Host,
                         Credential = connectionData.Credential,
                         ServerId = hvsanData.StorageServerId
                     };

                     //  Execute Action.
                     action.Execute();

                     return OperationActionResult.Success;
                 });
        }

        /// <summary>
        /// Define the method for the SANsymphony host Client Port.
        /// </summary>
        /// <param name="actionKey">
        /// The ActionKey of the <see cref="OperationAction"/>.
        /// </param>
        protected virtual void
            SetWaitClientPort(
            string actionKey)
        {
            SetMethod(
                 actionKey,
                 (
                    OperationAction parent,
                    ActionResultArguments e) =>
                 {
                     var hvsanData = GetActionClientTask(parent);
                     var connectionData = Configuration.ServerGroupConnection;

                     // The hypervisor is looked up from inventory by the client task's
                     // HypervisorId. Its IscsiInitiatorName is the port name expected to appear on
                     // the server group.
                     var host = Configuration.Inventory.GetItem<Hypervisor>(hvsanData.HypervisorId);

                     //  Define action
                     var action = new PortPresentedPrerequisite
                     {
                         ComputerName = connectionData.Host,
                         Credential = connectionData.Credential,
                         //  Use a random port name.
                         PhysicalNameList = new[]
                         {
                             Guid.NewGuid().ToString("N")
                         },
                         RetryCount = 2,
                         SleepSeconds = 15
                     };

                     //  If the port still isnot present fail.
                     if (!action.Execute().AllPorts.Any(p => host.IscsiInitiatorName.Equals(p.PortName, StringComparison.OrdinalIgnoreCase)))
                     {
                         // A random GUID string is used as the only requested port name so that it
                         // matches no real port. The prerequisite therefore runs its full
                         // RetryCount of 2 with SleepSeconds of 15 between attempts, giving the
                         // server group time to rediscover ports. The requested port is never
                         // expected to appear; only the AllPorts list it returns is used, and the
                         // step passes once any returned port name matches the host's iSCSI
                         // initiator name, ignoring case.
                         parent.Details.Text = string.Format(Resources.RediscoverPortsFailedMessage, host.Name, Resources.DefaultServerGroupName);
                         return OperationActionResult.PrerequisiteFailure;
                     }

                     return OperationActionResult.Success;
                 });
        }

        /// <summary>
        /// Define the method for the SANsymphony host.
        /// </summary>
        /// <param name="actionKey">
        /// The ActionKey of the <see cref="OperationAction"/>.
        /// </param>
        protected virtual void
            SetRegisterHost(
            string actionKey)
        {
            SetMethod(
                 actionKey,
                 (
                    OperationAction parent,
                    ActionResultArguments e) =>
                 {
                     var hvsanData = GetActionClientTask(parent);
                     var connectionData = Configuration.ServerGroupConnection;

                     // The host looked up here must already be visible by its initiator name. The
                     // client port wait step checks this before registration.
                     var host = Configuration.Inventory.GetItem<Hypervisor>(hvsanData.HypervisorId);

                     //  Define action
                     var action = new RegisterClientInstallAction
                     {
                         ComputerName = connectionData.Host,
                         Credential = connectionData.Credential,
                         Name = host.Name,
                         Ports = new[]
                         {
                            host.IscsiInitiatorName
                         },
                     };

                     //  Execute Action.
                     var result = action.Execute();

                     //  Store the result.
                     hvsanData.StorageClientId = result.Client.Id;

                     return OperationActionResult.Success;
                 });
        }
    }
}
