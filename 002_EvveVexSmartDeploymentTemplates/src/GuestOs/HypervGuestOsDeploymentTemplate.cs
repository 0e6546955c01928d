/*
 * Plans and runs a Hyper-V guest OS deployment. It derives default networks, virtual switches and
 * bindings from the hypervisor inventory, then assigns ports and static addresses, connects to the
 * server group, and registers handlers that create, mirror, serve, format and rescan one shared
 * virtual disk. The disk handlers pass data only through Configuration: the create step records
 * the owning task id, disk id and SCSI device id, and the later steps read them. CreateVirtualDisk
 * works as a shared gate: most disk steps clear it when they fail, and every disk step returns
 * Skipped once it is false. HvsanConnectMethod sets the ServerGroupConnection that the disk steps
 * use, and BuildNetworkConfigurationMethod looks up the bindings that
 * BuildDefaultConfigurationMethod produces.
 */
using EvveVex.Executive;
using EvveVex.Integrations.Common.Management;
using EvveVex.Integrations.Common.Net;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Common.Executive;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
  /// <summary>
  /// Specializes the Hyper-V guest OS template for deployment. It adds the virtual disk steps under
  /// the HVSAN configure action and overrides how default networks, ports and the server group
  /// connection are built.
  /// </summary>
  public class HypervGuestOsDeploymentTemplate : HypervGuestOsTemplate<HypervGuestOsDeploymentConfiguration>
  {
    private const int DelayAfterDiscoverSeconds = 10;

    /// <summary>
    /// Wraps the deployment resource in a one-element array and passes it through ApplyFragments to
    /// form this template's metadata.
    /// </summary>
    public override string[] Meta => ApplyFragments(new string[1]
    {
      Resources.HypervGuestOsDeployment
    });

    protected override void SetConfigureHvsan(string actionKey)
    {
      // Registers the base HVSAN handlers first, then nests the disk handlers under a "^VDisk"
      // child key of the same action.
      base.SetConfigureHvsan(actionKey);
      SetVirtualDisk(actionKey + "^VDisk");
    }

    /// <summary>
    /// Registers one handler per disk step, each under actionKey plus a fixed suffix such as
    /// "^Create". Every step after Create reads the ids that Create stores, so they depend on
    /// Create having succeeded.
    /// </summary>
    protected virtual void SetVirtualDisk(string actionKey)
    {
      SetVirtualDiskCreate(actionKey + "^Create");
      SetVirtualDiskWaitDiskOnline(actionKey + "^WaitDiskOnline");
      SetVirtualDiskAddNwayMirror(actionKey + "^AddNwayMirror");
      SetVirtualDiskWaitDiskOnline2(actionKey + "^WaitDiskOnline2");
      SetVirtualDiskServeOne(actionKey + "^ServeOne");
      SetVirtualDiskRescanOne(actionKey + "^RescanOne");
      SetVirtualDiskDiscover(actionKey + "^Discover");
      SetVirtualDiskFormat(actionKey + "^Format");
      SetVirtualDiskServe(actionKey + "^Serve");
      SetVirtualDiskRescan(actionKey + "^Rescan");
    }

    protected virtual void SetVirtualDiskCreate(string actionKey)
    {
      SetMethod(actionKey, (OperationAction.MethodDelegate)((parent, e) =>
      {
        // When AutoCreatePool is off, the disk is turned off too, so every later disk step also
        // skips.
        if (!Configuration.AutoCreatePool)
          Configuration.CreateVirtualDisk = false;
        if (!Configuration.CreateVirtualDisk)
          return OperationActionResult.Skipped;
        bool flag1 = false;
        try
        {
          StorableConnectionData connection = Configuration.ServerGroupConnection;
          // Single throws unless exactly one task has a VM host equal to the server group host,
          // compared case-insensitively. HvsanConnectMethod takes that host from the first task,
          // so this normally selects that task. The exception is logged and the disk is turned
          // off.
          DeploymentTask task = Configuration.Tasks.Single(t => t.VirtualMachineConnection.Host.Equals(connection.Host, StringComparison.OrdinalIgnoreCase));
          // DataSize is built from text. For example, a VirtualDiskSize of 100 becomes "100GB".
          DiskInstallResult actionResult = new DiskInstallAction()
          {
            ComputerName = connection.Host,
            Credential = connection.Credential,
            Name = Configuration.VirtualDiskName,
            Size = new DataSize(Configuration.VirtualDiskSize + "GB"),
            ServerName = task.ComputerName
          }.Execute();
          // Only DidAction counts as created. Any other state leaves flag1 false, which clears
          // CreateVirtualDisk below.
          if (actionResult.State == ResultState.DidAction)
          {
            // These three values identify the disk and its owning task for every later step.
            // VirtualDiskTaskId selects the server that holds the first copy and whose host is
            // served and rescanned first.
            Configuration.VirtualDiskTaskId = task.Id;
            Configuration.VirtualDiskId = actionResult.DiskId;
            Configuration.VirtualDiskScsiDeviceIdString = actionResult.ScsiDeviceIdString;
            flag1 = true;
          }
        }
        catch (Exception ex)
        {
          Log.LogError(ex);
        }
        if (!flag1)
        {
          Configuration.CreateVirtualDisk = false;
          return OperationActionResult.Skipped;
        }
        return OperationActionResult.ActionComplete;
      }));
    }

    /// <summary>
    /// Shared body for both wait-online steps. Success means the online prerequisite reports
    /// DidAction for VirtualDiskId on the server group connection. Any other state or an exception
    /// turns the disk off.
    /// </summary>
    protected virtual void WaitDiskOnline(string actionKey, bool delay = false)
    {
      SetMethod(actionKey, (OperationAction.MethodDelegate)((parent, e) =>
      {
        if (!Configuration.CreateVirtualDisk)
          return OperationActionResult.Skipped;
        bool flag = false;
        try
        {
          StorableConnectionData connectionData = Configuration.ServerGroupConnection;
          VirtualDiskOnlinePrerequisite prerequisite = new VirtualDiskOnlinePrerequisite()
          {
            ComputerName = connectionData.Host,
            Credential = connectionData.Credential,
            DiskId = Configuration.VirtualDiskId
          };
          // The pause is a fixed ten seconds before the check. The shown callers register the step
          // without setting delay.
          if (delay)
            Thread.Sleep(TimeSpan.FromSeconds(10.0));
          flag = prerequisite.Execute().State == ResultState.DidAction;
        }
        catch (Exception ex)
        {
          Log.LogError(ex);
        }
        if (!flag)
        {
          Configuration.CreateVirtualDisk = false;
          return OperationActionResult.Skipped;
        }
        return OperationActionResult.ActionComplete;
      }));
    }

    protected virtual void SetVirtualDiskWaitDiskOnline(string actionKey) => WaitDiskOnline(actionKey);

    protected virtual void SetVirtualDiskAddNwayMirror(string actionKey)
    {
      SetMethod(actionKey, (OperationAction.MethodDelegate)((parent, e) =>
      {
        if (!Configuration.CreateVirtualDisk)
          return OperationActionResult.Skipped;
        // Starts true so that zero other tasks, or only non-Failed results, count as success.
        bool flag = true;
        try
        {
          StorableConnectionData conn = Configuration.ServerGroupConnection;
          // Adds a mirror on the storage server of at most two tasks other than the owner, in task
          // order. With four tasks, for example, the owner plus the next two give up to three
          // copies.
          foreach (DiskAddMirrorInstallAction execute in Configuration.Tasks.Where(task => task.Id != Configuration.VirtualDiskTaskId).Take(2).Select(task => new DiskAddMirrorInstallAction()
          {
            ComputerName = conn.Host,
            Credential = conn.Credential,
            DiskId = Configuration.VirtualDiskId,
            ServerId = task.StorageServerId
          }))
          {
            // Only an explicit Failed stops the loop. Other non-DidAction states are accepted, and
            // any remaining mirrors are not attempted after a failure.
            if (execute.Execute().State == ResultState.Failed)
            {
              flag = false;
              break;
            }
          }
        }
        catch (Exception ex)
        {
          Log.LogError(ex);
          flag = false;
        }
        if (!flag)
        {
          Configuration.CreateVirtualDisk = false;
          return OperationActionResult.Skipped;
        }
        return OperationActionResult.ActionComplete;
      }));
    }

    protected virtual void SetVirtualDiskWaitDiskOnline2(string actionKey) => WaitDiskOnline(actionKey);

    protected virtual void SetVirtualDiskServeOne(string actionKey)
    {
      SetMethod(actionKey, (OperationAction.MethodDelegate)((parent, e) =>
      {
        if (!Configuration.CreateVirtualDisk)
          return OperationActionResult.Skipped;
        bool flag = true;
        try
        {
          // Serves the disk only to the owner's storage client. First throws if the owner task is
          // not found, and that is logged as a failure.
          DeploymentTask deploymentTask = Configuration.Tasks.First(t => t.Id == Configuration.VirtualDiskTaskId);
          StorableConnectionData connection = Configuration.ServerGroupConnection;
          DiskAssignInstallResult actionResult = new DiskAssignInstallAction()
          {
            ComputerName = connection.Host,
            Credential = connection.Credential,
            DiskId = Configuration.VirtualDiskId,
            HostId = deploymentTask.StorageClientId
          }.Execute();
          // Unlike the loops in AddNwayMirror and Serve, this step requires DidAction; any other
          // state counts as failure.
          if (actionResult.State != ResultState.DidAction)
            flag = false;
        }
        catch (Exception ex)
        {
          Log.LogError(ex);
          flag = false;
        }
        if (!flag)
        {
          Configuration.CreateVirtualDisk = false;
          return OperationActionResult.Skipped;
        }
        return OperationActionResult.ActionComplete;
      }));
    }

    protected virtual void SetVirtualDiskRescanOne(string actionKey)
    {
      SetMethod(actionKey, (OperationAction.MethodDelegate)((parent, e) =>
      {
        if (!Configuration.CreateVirtualDisk)
          return OperationActionResult.Skipped;
        try
        {
          // The cast assumes every task is a HypervDeploymentTask; a mismatch throws and is only
          // logged.
          HypervDeploymentTask task = (HypervDeploymentTask) Configuration.Tasks.First(t => t.Id == Configuration.VirtualDiskTaskId);
          // The rescan result is ignored, and errors are only logged. The step always completes
          // and never clears CreateVirtualDisk.
          new DiskReenumerateInstallAction()
          {
            ComputerName = task.HostConnection.Host,
            Credential = task.HostConnection.Credential
          }.Execute();
        }
        catch (Exception ex)
        {
          Log.LogError(ex);
        }
        return OperationActionResult.ActionComplete;
      }));
    }

    protected virtual void SetVirtualDiskDiscover(string actionKey)
    {
      SetMethod(actionKey, (OperationAction.MethodDelegate)((parent, e) =>
      {
        // Discovery and formatting run only when both creation and formatting are requested. With
        // FormatVirtualDisk off, these two steps skip while serving continues.
        if (!Configuration.CreateVirtualDisk || !Configuration.FormatVirtualDisk)
          return OperationActionResult.Skipped;
        bool flag = false;
        try
        {
          HypervDeploymentTask task = (HypervDeploymentTask) Configuration.Tasks.First(t => t.Id == Configuration.VirtualDiskTaskId);
          // Runs on the owner's Hyper-V host, matching the drive by the SCSI device id that Create
          // recorded. Only DidAction counts as success.
          if (new DiskReenumeratePrerequisite()
          {
            ComputerName = task.HostConnection.Host,
            Credential = task.HostConnection.Credential,
            DriveId = Configuration.VirtualDiskScsiDeviceIdString
          }.Execute().State == ResultState.DidAction)
            flag = true;
        }
        catch (Exception ex)
        {
          Log.LogError(ex);
        }
        if (!flag)
        {
          Configuration.CreateVirtualDisk = false;
          return OperationActionResult.Skipped;
        }
        return OperationActionResult.ActionComplete;
      }));
    }

    protected virtual void SetVirtualDiskFormat(string actionKey)
    {
      SetMethod(actionKey, (OperationAction.MethodDelegate)((parent, e) =>
      {
        if (!Configuration.CreateVirtualDisk || !Configuration.FormatVirtualDisk)
          return OperationActionResult.Skipped;
        bool flag = false;
        try
        {
          HypervDeploymentTask task = (HypervDeploymentTask) Configuration.Tasks.First(t => t.Id == Configuration.VirtualDiskTaskId);
          // Delete notification is disabled on the owner host for the duration of the format.
          DisableDeleteNotifyInstallAction notifyInstallAction = new DisableDeleteNotifyInstallAction()
          {
            ComputerName = task.HostConnection.Host,
            Credential = task.HostConnection.Credential,
            Disable = true
          };
          // This call is outside the inner try. If it throws, the finally is not reached, nothing
          // is re-enabled, and the exception is logged as a failed format.
          notifyInstallAction.Execute();
          try
          {
            // Formats the drive found by its SCSI device id and labels it with VirtualDiskName.
            // Only DidAction counts as success.
            flag = new DiskFormatInstallAction()
            {
              ComputerName = task.HostConnection.Host,
              Credential = task.HostConnection.Credential,
              DriveId = Configuration.VirtualDiskScsiDeviceIdString,
              Label = Configuration.VirtualDiskName
            }.Execute().State == ResultState.DidAction;
          }
          finally
          {
            // The finally re-enables delete notification whether the format succeeds, fails or
            // throws. An exception here is caught by the outer handler and leaves flag as already
            // set.
            notifyInstallAction.Disable = false;
            notifyInstallAction.Execute();
          }
        }
        catch (Exception ex)
        {
          Log.LogError(ex);
        }
        if (!flag)
        {
          Configuration.CreateVirtualDisk = false;
          return OperationActionResult.Skipped;
        }
        return OperationActionResult.ActionComplete;
      }));
    }

    protected virtual void SetVirtualDiskServe(string actionKey)
    {
      SetMethod(actionKey, (OperationAction.MethodDelegate)((parent, e) =>
      {
        if (!Configuration.CreateVirtualDisk)
          return OperationActionResult.Skipped;
        bool flag = true;
        try
        {
          StorableConnectionData conn = Configuration.ServerGroupConnection;
          // Serves the disk to the storage client of every task except the owner, which ServeOne
          // already served. Unlike the mirror step, this is not limited to two tasks. Cast throws
          // on a task of another type.
          foreach (DiskAssignInstallAction execute in Configuration.Tasks.Cast<HypervDeploymentTask>().Where(t => t.Id != Configuration.VirtualDiskTaskId).Select(task => new DiskAssignInstallAction()
          {
            ComputerName = conn.Host,
            Credential = conn.Credential,
            DiskId = Configuration.VirtualDiskId,
            HostId = task.StorageClientId
          }))
          {
            // As in the mirror step, only Failed stops the loop; other states count as success.
            if (execute.Execute().State == ResultState.Failed)
            {
              flag = false;
              break;
            }
          }
        }
        catch (Exception ex)
        {
          Log.LogError(ex);
          flag = false;
        }
        if (!flag)
        {
          Configuration.CreateVirtualDisk = false;
          return OperationActionResult.Skipped;
        }
        return OperationActionResult.ActionComplete;
      }));
    }

    protected virtual void SetVirtualDiskRescan(string actionKey)
    {
      SetMethod(actionKey, (OperationAction.MethodDelegate)((parent, e) =>
      {
        if (!Configuration.CreateVirtualDisk)
          return OperationActionResult.Skipped;
        try
        {
          // Rescans each non-owner Hyper-V host. Results are ignored, and an exception is logged
          // and stops the remaining rescans. The step still completes without clearing the gate.
          foreach (DiskReenumerateInstallAction execute in Configuration.Tasks.Cast<HypervDeploymentTask>().Where(t => t.Id != Configuration.VirtualDiskTaskId).Select(task => new DiskReenumerateInstallAction()
          {
            ComputerName = task.HostConnection.Host,
            Credential = task.HostConnection.Credential
          }))
            execute.Execute();
        }
        catch (Exception ex)
        {
          Log.LogError(ex);
        }
        return OperationActionResult.ActionComplete;
      }));
    }

    protected override OperationActionResult BuildDefaultConfigurationMethod(
      OperationAction parent,
      ActionResultArguments e)
    {
      // Tracks the computer names already handed out, so GetNextComputerName can choose one not
      // yet in the list.
      List<string> stringList = new List<string>();
      Dictionary<string, IPAddress> hostIpMap = new Dictionary<string, IPAddress>();
      foreach (HypervisorConfiguration hypervisor in Configuration.Hypervisors)
      {
        // Each hypervisor is matched to its inventory host, and the host id is used as its name,
        // inventory id and DNS lookup name.
        HypervHost item = Configuration.Inventory.GetItem<HypervHost>(hypervisor.Id);
        hypervisor.Name = item.Id;
        hypervisor.InventoryId = item.Id;
        hypervisor.ComputerName = GetNextComputerName(stringList, item.Id);
        stringList.Add(hypervisor.ComputerName);
        IPHostEntry hostEntry = Dns.GetHostEntry(hypervisor.Id);
        // Add throws on a duplicate hypervisor id. The first IPv4 DNS address, or else the first
        // DNS address, is kept; an adapter counts as management when its IPv4 list holds it.
        hostIpMap.Add(hypervisor.Id, hostEntry.AddressList.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? hostEntry.AddressList.First());
      }
      // Rebuilds the adapter list from inventory. An adapter is marked management when its IPv4
      // list contains its hypervisor's resolved address. The dictionary indexer throws if an
      // adapter's hypervisor id is not among the configured hypervisors.
      Configuration.PhysicalAdapters = Configuration.Inventory.GetItems<PhysicalAdapter>().Select(a => new PhysicalAdapterConfiguration()
      {
        HypervisorId = a.HypervisorId,
        Id = a.Id,
        InventoryId = a.Id,
        DeviceId = a.DeviceId,
        Name = a.Name,
        SystemName = a.SystemName,
        IsBound = a.IsBound,
        VirtualSwitchId = a.VirtualSwitchId,
        IsManagement = a.IpAddressesV4 != null && a.IpAddressesV4.Contains(hostIpMap[a.HypervisorId]),
        IsPreconfigured = a.IsPreconfigured,
        IsClusterRole = a.IsClusterRole
      }).ToArray();
      // Seeds the switch list with switches already in the inventory. This list supplies names to
      // avoid and receives the new switches.
      List<VirtualSwitchConfiguration> virtualSwitchConfigurationList = Configuration.Inventory.GetItems<VirtualSwitch>().Select(s => new VirtualSwitchConfiguration()
      {
        HypervisorId = s.HypervisorId,
        Id = s.Id,
        InventoryId = s.Id,
        Name = s.Name,
        BandwidthReservationMode = s.BandwidthReservationMode
      }).ToList();
      // For each hypervisor, keeps the adapters that are free for new networks: not bound, not
      // preconfigured, not management and not in a cluster role.
      Dictionary<HypervisorConfiguration, PhysicalAdapterConfiguration[]> dictionary = ((IEnumerable<HypervisorConfiguration>) Configuration.Hypervisors).ToDictionary(h => h, h => Configuration.PhysicalAdapters.Where(a => a.HypervisorId.Equals(h.Id)).Where(a => !a.IsBound && !a.IsPreconfigured && !a.IsManagement && !a.IsClusterRole).ToArray());
      // The smallest free-adapter count across hosts sets the network count. Min throws when there
      // are no hypervisors.
      int num1 = dictionary.Min(c => c.Value.Length);
      // Examples of the network count: 0 to 2 free adapters give 2; 3 to 5 give 4; 6 gives 5; 8
      // gives 7; 9 gives 8, capped to 7.
      int numNets = num1 < 6 ? 4 : num1 - 1;
      if (numNets > 7)
        numNets = 7;
      // This override runs last, so 2 or fewer free adapters always give exactly one target and
      // one mirror network.
      if (num1 <= 2)
        numNets = 2;
      Tuple<IPAddress, byte>[] defaultNetRanges = GetDefaultNetRanges(numNets);
      // The management network always comes first and uses DHCP. The loop below adds the numbered
      // networks after it.
      List<NetworkConfiguration> networkConfigurationList = new List<NetworkConfiguration>()
      {
        new NetworkConfiguration()
        {
          Name = GuestOsResources.ManagementNetBaseName,
          UseDhcp = true,
          NetworkType = NetworkType.Management
        }
      };
      // Even indexes become target networks and odd indexes mirror networks. With 4 networks, for
      // example, the order is target, mirror, target, mirror, each using the default range at the
      // same index. An odd count leaves one more target than mirror.
      for (int index = 0; index < numNets; ++index)
      {
        if (index % 2 == 0)
        {
          networkConfigurationList.Add(new NetworkConfiguration()
          {
            Name = NetworkName.GetNextName(networkConfigurationList.Where(n => n.NetworkType == NetworkType.Target).Select(n => n.Name).ToArray(), GuestOsResources.TargetNetBaseName),
            Network = defaultNetRanges[index].Item1,
            Cidr = defaultNetRanges[index].Item2,
            NetworkType = NetworkType.Target
          });
        }
        else
        {
          networkConfigurationList.Add(new NetworkConfiguration()
          {
            Name = NetworkName.GetNextName(networkConfigurationList.Where(n => n.NetworkType == NetworkType.Mirror).Select(n => n.Name).ToArray(), GuestOsResources.MirrorNetBaseName),
            Network = defaultNetRanges[index].Item1,
            Cidr = defaultNetRanges[index].Item2,
            NetworkType = NetworkType.Mirror
          });
        }
      }
      Configuration.Networks = networkConfigurationList.ToArray();
      List<NetworkBinding> networkBindingList = new List<NetworkBinding>();
      NetworkConfiguration[] array1 = Configuration.Networks.Where(n => n.NetworkType == NetworkType.Management).ToArray();
      NetworkConfiguration[] array2 = Configuration.Networks.Where(n => n.NetworkType == NetworkType.Mirror).ToArray();
      NetworkConfiguration[] array3 = Configuration.Networks.Where(n => n.NetworkType == NetworkType.Target).ToArray();
      // Per host, each free adapter that has no switch yet gets a new switch. The loop ends when
      // adapters run out or both network queues are empty.
      foreach (HypervisorConfiguration key in Configuration.Hypervisors)
      {
        HypervisorConfiguration host = key;
        List<VirtualSwitchConfiguration> virtualSwitchConfigurationList1 = new List<VirtualSwitchConfiguration>();
        // The free-adapter list also includes adapters that already have a switch. This filter
        // keeps only those without one, so length can be smaller than the count used for numNets.
        PhysicalAdapterConfiguration[] array4 = dictionary[host].Where(a => string.IsNullOrWhiteSpace(a.VirtualSwitchId)).ToArray();
        // Each host gets fresh queues, so every host binds the same target and mirror networks in
        // the same order.
        Queue<NetworkConfiguration> networkConfigurationQueue1 = new Queue<NetworkConfiguration>(array3);
        Queue<NetworkConfiguration> networkConfigurationQueue2 = new Queue<NetworkConfiguration>(array2);
        int length = array4.Length;
        for (int index = 0; index < length && (networkConfigurationQueue1.Any() || networkConfigurationQueue2.Any()); ++index)
        {
          // New switch names must differ from switches already planned for this host and from this
          // host's inventory switches.
          List<string> list = virtualSwitchConfigurationList1.Select(s => s.Name).ToList();
          list.AddRange(virtualSwitchConfigurationList.Where(s => s.HypervisorId.Equals(host.Id)).Select(s => s.Name));
          string nextName = NetworkName.GetNextName(list.ToArray(), GuestOsResources.VirtualSwitchBaseName);
          VirtualSwitchConfiguration switchConfiguration = new VirtualSwitchConfiguration()
          {
            HypervisorId = host.Id,
            Id = string.Format("{0}", Guid.NewGuid()),
            Name = nextName,
            BandwidthReservationMode = BandwidthReservationMode.Weight,
            Operation = ConfigurationOperation.Add
          };
          // The chosen adapter is linked to the new switch by its generated id.
          array4[index].VirtualSwitchId = switchConfiguration.Id;
          virtualSwitchConfigurationList1.Add(switchConfiguration);
          // The first new switch on each host carries the management network.
          if (index == 0)
            networkBindingList.Add(new NetworkBinding()
            {
              NetworkName = ((IEnumerable<NetworkConfiguration>) array1).First().Name,
              HypervisorId = host.Id,
              VirtualSwitchId = switchConfiguration.Id
            });
          // Target binding by adapter count. With 1 adapter, the first switch takes it. With 2 or
          // 3, every switch after the first takes one. With more than 3, odd indexes do, so 5
          // adapters give targets on switches 1 and 3.
          if (index == 0 && length == 1 || index != 0 && (length == 2 || length == 3) || length > 3 && index != 0 && index % 2 != 0)
            networkBindingList.Add(new NetworkBinding()
            {
              NetworkName = networkConfigurationQueue1.Dequeue().Name,
              HypervisorId = host.Id,
              VirtualSwitchId = switchConfiguration.Id
            });
          // Mirror binding by adapter count. With 1 adapter, the first switch takes it. With 2 or
          // 3, every switch after the first takes one. With 4, switches 1 and 2 do. With more than
          // 4, even nonzero indexes do, so 5 adapters give mirrors on switches 2 and 4. Dequeue
          // throws if the queue is already empty.
          if (index == 0 && length == 1 || index != 0 && (length == 2 || length == 3) || length == 4 && (index == 1 || index == 2) || length > 4 && index != 0 && index % 2 == 0)
            networkBindingList.Add(new NetworkBinding()
            {
              NetworkName = networkConfigurationQueue2.Dequeue().Name,
              HypervisorId = host.Id,
              VirtualSwitchId = switchConfiguration.Id
            });
        }
        // New switches join the shared list only after the host is finished. Name checks for later
        // hosts filter by host id, so this does not affect their names.
        virtualSwitchConfigurationList.AddRange(virtualSwitchConfigurationList1);
      }
      Configuration.VirtualSwitches = virtualSwitchConfigurationList.ToArray();
      Configuration.NetworkBindings = networkBindingList.ToArray();
      return OperationActionResult.ActionComplete;
    }

    protected override OperationActionResult BuildNetworkConfigurationMethod(
      OperationAction parent,
      ActionResultArguments e)
    {
      // One Ping instance is reused for every address probe in all networks.
      Ping ping = new Ping();
      List<VirtualPortConfiguration> virtualPortConfigurationList = new List<VirtualPortConfiguration>();
      // A missing custom port list is treated as empty, so no ports are pinned.
      CustomPortConfiguration[] customPortConfigurationArray = Configuration.CustomPorts ?? new CustomPortConfiguration[0];
      foreach (NetworkConfiguration network in Configuration.Networks)
      {
        List<VirtualPortConfiguration> virtualPortConfigurationList1 = new List<VirtualPortConfiguration>();
        foreach (HypervisorConfiguration hypervisor in Configuration.Hypervisors)
        {
          // Single requires exactly one binding per hypervisor and network. A network that a host
          // never bound throws here.
          NetworkBinding networkBinding = ((IEnumerable<NetworkBinding>) Configuration.NetworkBindings).Single(b => hypervisor.Id.Equals(b.HypervisorId) && network.Name.Equals(b.NetworkName));
          for (int index = 0; index < network.PortsPerNetwork; ++index)
          {
            // With more than one port per network, names get a 1-based suffix, for example "Target
            // 1" and "Target 2"; a single port keeps the bare network name.
            string name = network.PortsPerNetwork > 1 ? string.Format("{0} {1}", (object) network.Name, (object) (index + 1)) : network.Name;
            VirtualMachinePortConfiguration portConfiguration = new VirtualMachinePortConfiguration()
            {
              HypervisorId = hypervisor.Id,
              Id = string.Format("{0}", Guid.NewGuid()),
              NetworkName = network.Name,
              VirtualSwitchId = networkBinding.VirtualSwitchId,
              Name = name,
              GroupIndex = index
            };
            virtualPortConfigurationList1.Add((VirtualPortConfiguration) portConfiguration);
            // A custom entry that matches by hypervisor, network and group index is linked to this
            // new port's id. The address loop below finds it through that id.
            CustomPortConfiguration portConfiguration1 = ((IEnumerable<CustomPortConfiguration>) customPortConfigurationArray).FirstOrDefault(p => portConfiguration.HypervisorId.Equals(p.HypervisorId) && portConfiguration.NetworkName.Equals(p.NetworkName) && portConfiguration.GroupIndex == p.GroupIndex);
            if (portConfiguration1 != null)
              portConfiguration1.VirtualPortId = portConfiguration.Id;
          }
          // Target networks also get one host port per hypervisor on the same switch. It has no
          // custom matching by group.
          if (network.NetworkType == NetworkType.Target)
          {
            HostPortConfiguration hostPortConfiguration = new HostPortConfiguration()
            {
              HypervisorId = hypervisor.Id,
              Id = string.Format("{0}", Guid.NewGuid()),
              NetworkName = network.Name,
              VirtualSwitchId = networkBinding.VirtualSwitchId,
              Name = network.Name
            };
            virtualPortConfigurationList1.Add((VirtualPortConfiguration) hostPortConfiguration);
          }
        }
        if (!network.UseDhcp)
        {
          // One enumerator is shared by all ports of the network, so each address is handed out at
          // most once per network.
          IPNetwork ipNetwork = new IPNetwork(network.Network, network.Cidr);
          using (IEnumerator<IPAddress> addresses = ipNetwork.GetUsableIPAddresses(network.Network).GetEnumerator())
          {
            foreach (VirtualPortConfiguration port in virtualPortConfigurationList1)
            {
              CustomPortConfiguration customPort = Enumerable.FirstOrDefault(customPortConfigurationArray, p => port.Id.Equals(p.VirtualPortId));
              if (customPort != null)
              {
                // A linked custom port keeps its own address and takes nothing from the
                // enumerator.
                port.IpAddress = customPort.IpAddress;
              }
              else
              {
                bool flag = false;
                do
                {
                  if (!addresses.MoveNext())
                    throw new Exception("INSUFFICIENT_NETWORK_IPADDRESSES " + network.Name);
                  // Skips null addresses and any address reserved by a custom port, whether or not
                  // that custom entry was linked.
                  if (addresses.Current != null && !((IEnumerable<CustomPortConfiguration>) customPortConfigurationArray).Any(p => addresses.Current.Equals((object) p.IpAddress)))
                  {
                    try
                    {
                      // An address is taken only when it does not answer a ping within 500 ms. An
                      // address that answers is skipped as in use. A ping that throws is swallowed
                      // and also skips the address.
                      PingReply pingReply = ping.Send(addresses.Current, 500);
                      if (pingReply == null || pingReply.Status != IPStatus.Success)
                      {
                        port.IpAddress = addresses.Current;
                        flag = true;
                      }
                    }
                    catch
                    {
                    }
                  }
                }
                while (!flag);
              }
            }
          }
        }
        // Mirror and target ports take their configured weight, while management gets 0. A weight
        // of 0 or less leaves the ports' weights as they were.
        long num = network.NetworkType == NetworkType.Mirror ? Configuration.MirrorBandwidthWeight : (network.NetworkType == NetworkType.Target ? Configuration.TargetBandwidthWeight : 0L);
        if (num > 0L)
        {
          foreach (VirtualPortConfiguration portConfiguration in virtualPortConfigurationList1)
            portConfiguration.BandwidthWeight = num;
        }
        virtualPortConfigurationList.AddRange((IEnumerable<VirtualPortConfiguration>) virtualPortConfigurationList1);
      }
      Configuration.VirtualPorts = virtualPortConfigurationList.ToArray();
      return OperationActionResult.ActionComplete;
    }

    protected override OperationActionResult HvsanConnectMethod(
      OperationAction parent,
      ActionResultArguments e)
    {
      try
      {
        // Existing proxy connections are dropped first, and any error from that is ignored.
        ServiceProxy.DisconnectAll();
      }
      catch
      {
      }
      // The first task's VM connection becomes the server group connection. First throws if there
      // are no tasks.
      StorableConnectionData virtualMachineConnection = Configuration.Tasks.First().VirtualMachineConnection;
      // The result of the connection prerequisite is not checked. Only an exception stops the
      // method before the connection is stored.
      new ExecutiveConnectionPrerequisite()
      {
        ComputerName = virtualMachineConnection.Host,
        Credential = virtualMachineConnection.Credential
      }.Execute();
      // The disk handlers use this connection for creating, mirroring and serving.
      Configuration.ServerGroupConnection = virtualMachineConnection;
      return OperationActionResult.ActionComplete;
    }
  }
}
