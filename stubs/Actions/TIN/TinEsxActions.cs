// Stand-in: the trial appliance (TIN) actions on an ESX host, a machine of the estate reached by
// name and credential: the host, its datastores (the formatted volumes of its disks), deploying
// the appliance VMs onto a datastore, adding their disks, and provisioning their guests.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.TIN
{
    /// <summary>
    /// Reaching the ESX host.
    /// </summary>
    public class TinEsxGetVmHostResult : RemoteActionResult
    {
    }

    /// <summary>
    /// Logs in to the ESX host ComputerName: Success, or Failed when it cannot be reached or
    /// does not let the credential in.
    /// </summary>
    public class TinEsxGetVmHostAction : RemoteAction<TinEsxGetVmHostResult>
    {
        public override TinEsxGetVmHostResult Execute()
        {
            try
            {
                Connect();
                return new TinEsxGetVmHostResult { State = ResultState.Success };
            }
            catch (Exception ex) when (ex is COMException || ex is UnauthorizedAccessException)
            {
                return new TinEsxGetVmHostResult { State = ResultState.Failed };
            }
        }
    }

    /// <summary>
    /// A datastore of the ESX host; sizes in bytes.
    /// </summary>
    public class TinEsxDatastoreData
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public long FreeSpace { get; set; }

        public long Capacity { get; set; }
    }

    /// <summary>
    /// The datastores of the ESX host.
    /// </summary>
    public class TinEsxDatastoreResult : RemoteActionResult
    {
        public TinEsxDatastoreData[] Datastores { get; set; }
    }

    /// <summary>
    /// Lists the datastores of the ESX host ComputerName: each formatted volume of its disks,
    /// named by its label.
    /// </summary>
    public class TinEsxGetDatastoreAction : RemoteAction<TinEsxDatastoreResult>
    {
        public override TinEsxDatastoreResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                var datastores = machine.Disks.SelectMany(d => d.Partitions.Where(p => p.FileSystem != null).Select(p => new TinEsxDatastoreData
                {
                    Id = DatastoreId(d, p),
                    Name = DatastoreName(d, p),
                    FreeSpace = p.FreeSpace,
                    Capacity = p.Size
                })).ToArray();
                return new TinEsxDatastoreResult { State = ResultState.Success, Datastores = datastores };
            }
        }

        internal static string DatastoreId(EstateDisk disk, EstatePartition partition) => $"datastore-{disk.Number}-{partition.Number}";

        internal static string DatastoreName(EstateDisk disk, EstatePartition partition) => string.IsNullOrEmpty(partition.Label) ? $"datastore{disk.Number}" : partition.Label;

        /// <summary>The volume of the datastore of that name or id on the machine; null if none. Call under its Sync.</summary>
        internal static EstatePartition Find(EstateMachine machine, string name)
        {
            return machine.Disks.SelectMany(d => d.Partitions.Where(p => p.FileSystem != null
                && (string.Equals(DatastoreName(d, p), name, StringComparison.OrdinalIgnoreCase) || DatastoreId(d, p) == name))).FirstOrDefault();
        }
    }

    /// <summary>
    /// Uploads the image folder <see cref="SrcPath"/> (read for real) to the datastore
    /// <see cref="DatastoreName"/> of the ESX host ComputerName and registers and starts it there
    /// as the VM evvevex_<see cref="VmName"/> with <see cref="MemoryMb"/> of memory; its guest
    /// takes <see cref="GuestUser"/> with <see cref="GuestPassword"/>. The datastore loses the
    /// images' size. Failed when the folder holds no disk image, the datastore is not there or
    /// too small, or the VM is there already.
    /// </summary>
    public class TinEsxDeployAction : RemoteAction<RemoteActionResult>
    {
        public string SrcPath { get; set; }

        public string DatastoreName { get; set; }

        public string VmName { get; set; }

        public string GuestUser { get; set; }

        public string GuestPassword { get; set; }

        public int MemoryMb { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            var images = TinRules.Images(SrcPath);
            var size = images.Sum(i => i.Length);
            lock (machine.Sync)
            {
                var datastore = TinEsxGetDatastoreAction.Find(machine, DatastoreName);
                if (images.Length == 0 || datastore == null || datastore.FreeSpace < size)
                    return new RemoteActionResult { State = ResultState.Failed };
                var dataRoot = $"[{DatastoreName}] {EstateTinHost.VmPrefix}{VmName}";
                var appliance = TinRules.Deploy(machine, VmName, dataRoot, images, GuestUser, GuestPassword, MemoryMb);
                if (appliance == null)
                    return new RemoteActionResult { State = ResultState.Failed };
                datastore.FreeSpace -= size;
                appliance.DatastoreName = DatastoreName;
                // The guest tools take files and scripts from the host from the start.
                appliance.LinuxProvisionPrepared = true;
                return new RemoteActionResult { State = ResultState.Success };
            }
        }
    }

    /// <summary>
    /// Adds a new virtual disk of <see cref="Size"/> bytes on the datastore
    /// <see cref="DatastoreName"/> to the appliance VM <see cref="VmName"/> of the ESX host
    /// ComputerName; Failed when there is no such VM or datastore, or not room enough.
    /// </summary>
    public class TinEsxAddDiskAction : RemoteAction<RemoteActionResult>
    {
        public string DatastoreName { get; set; }

        public string VmName { get; set; }

        public ulong Size { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                var appliance = EstateTinHost.Of(machine).Find(VmName);
                var datastore = TinEsxGetDatastoreAction.Find(machine, DatastoreName);
                if (appliance == null || datastore == null || Size == 0 || (ulong)Math.Max(datastore.FreeSpace, 0) < Size)
                    return new RemoteActionResult { State = ResultState.Failed };
                datastore.FreeSpace -= (long)Size;
                appliance.Disks.Add(new EstateTinDisk { Path = $"[{DatastoreName}] {appliance.Name}/{appliance.Name}_{appliance.Disks.Count}.vmdk", Size = Size });
                return new RemoteActionResult { State = ResultState.Success };
            }
        }
    }

    /// <summary>
    /// Writes the list of the appliance's machines on the ESX host ComputerName for the guests'
    /// hosts files (see ExtractScriptsAction.ScriptsFolder); Failed when no appliance VM runs.
    /// </summary>
    public class TinEsxPrepareHostFileAction : RemoteAction<RemoteActionResult>
    {
        public override RemoteActionResult Execute() => new RemoteActionResult { State = TinRules.PrepareMachineList(Connect()) };
    }

    /// <summary>
    /// Runs <see cref="ScriptFiles"/> in the guest of the appliance VM <see cref="VmName"/> of
    /// the ESX host ComputerName as <see cref="GuestUser"/> (see TinRules.Provision for when it
    /// fails).
    /// </summary>
    public class TinEsxProvisionAction : RemoteAction<RemoteActionResult>
    {
        public string VmName { get; set; }

        public string GuestUser { get; set; }

        public string GuestPassword { get; set; }

        public string[] ScriptFiles { get; set; }

        public override RemoteActionResult Execute() => new RemoteActionResult { State = TinRules.Provision(Connect(), VmName, GuestUser, GuestPassword, ScriptFiles) };
    }
}
