// Stand-in: what the trial appliance (TIN) actions on Hyper-V and ESX hosts share: deploying an
// appliance VM from a local image folder, provisioning scripts into its guest, and the list of
// the appliance's machines for the guests' hosts files, on the in-memory estate.
using System;
using System.IO;
using System.Linq;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.TIN
{
    /// <summary>
    /// The rules of the TIN actions.
    /// </summary>
    internal static class TinRules
    {
        /// <summary>The name of the file, beside the extracted scripts, that lists the appliance's machines.</summary>
        public const string MachineListFile = "TinMachines.txt";

        /// <summary>
        /// The disk images of the image folder <paramref name="sourcePath"/> of this machine
        /// (.vhdx, .vhd, .vmdk); none when the folder is missing.
        /// </summary>
        public static FileInfo[] Images(string sourcePath)
        {
            var folder = new DirectoryInfo(string.IsNullOrEmpty(sourcePath) ? "." : sourcePath);
            if (!folder.Exists)
                return new FileInfo[0];
            return folder.GetFiles("*", SearchOption.AllDirectories)
                .Where(f => new[] { ".vhdx", ".vhd", ".vmdk" }.Contains(f.Extension, StringComparer.OrdinalIgnoreCase))
                .OrderBy(f => f.FullName, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Adds to <paramref name="machine"/> the appliance VM evvevex_<paramref name="vmName"/>
        /// with its data root and the disks of <paramref name="images"/> placed there, running;
        /// null when a VM of that name is there already. Call under the machine's Sync.
        /// </summary>
        public static EstateTinAppliance Deploy(EstateMachine machine, string vmName, string dataRoot, FileInfo[] images, string guestUser, string guestPassword, int memoryMb)
        {
            var name = EstateTinHost.VmPrefix + vmName;
            if (string.IsNullOrWhiteSpace(vmName) || machine.VirtualMachines.Any(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase)))
                return null;
            var vm = new EstateVirtualMachine { Name = name, DataRoot = dataRoot, MemoryMb = memoryMb, State = EstateVirtualMachineState.Running };
            machine.VirtualMachines.Add(vm);
            var appliance = new EstateTinAppliance
            {
                VirtualMachineId = vm.Id,
                Name = name,
                GuestUser = guestUser,
                GuestPassword = guestPassword,
                IsLinux = string.Equals(guestUser, "root", StringComparison.Ordinal),
                IsRunning = true
            };
            appliance.Disks.AddRange(images.Select(i => new EstateTinDisk { Path = Combine(dataRoot, i.Name), Size = (ulong)i.Length }));
            EstateTinHost.Of(machine).Appliances.Add(appliance);
            return appliance;
        }

        /// <summary>A path in a folder of a host (a Windows folder or an ESX datastore path).</summary>
        public static string Combine(string folder, string name) => (folder ?? string.Empty).TrimEnd('\\', '/') + (folder != null && folder.StartsWith("[") ? "/" : "\\") + name;

        /// <summary>
        /// Runs the script files <paramref name="scriptFiles"/> (extracted beside this program) in
        /// the guest of the appliance VM <paramref name="vmName"/> of <paramref name="machine"/>,
        /// logged in as <paramref name="guestUser"/>: Failed when the VM is not there or not
        /// running, the account is not the guest's, a Linux guest was not made ready, or a script
        /// is missing. The guest records the scripts it ran.
        /// </summary>
        public static ResultState Provision(EstateMachine machine, string vmName, string guestUser, string guestPassword, string[] scriptFiles)
        {
            var scripts = scriptFiles ?? new string[0];
            var folder = ExtractScriptsAction.ScriptsFolder;
            lock (machine.Sync)
            {
                var appliance = EstateTinHost.Of(machine).Find(vmName);
                if (appliance == null || !appliance.IsRunning
                    || !string.Equals(appliance.GuestUser, guestUser, StringComparison.OrdinalIgnoreCase) || appliance.GuestPassword != guestPassword
                    || (appliance.IsLinux && !appliance.LinuxProvisionPrepared)
                    || scripts.Any(s => !File.Exists(Path.Combine(folder, s))))
                    return ResultState.Failed;
                appliance.ProvisionedScripts.AddRange(scripts);
                return ResultState.Success;
            }
        }

        /// <summary>
        /// Writes beside the extracted scripts the list of the appliance VMs of
        /// <paramref name="machine"/> that run (one name a line), which the guests' hosts file
        /// scripts read; Failed when none runs.
        /// </summary>
        public static ResultState PrepareMachineList(EstateMachine machine)
        {
            string[] names;
            lock (machine.Sync)
            {
                names = EstateTinHost.Of(machine).Appliances.Where(a => a.IsRunning).Select(a => a.Name).ToArray();
            }
            if (names.Length == 0)
                return ResultState.Failed;
            Directory.CreateDirectory(ExtractScriptsAction.ScriptsFolder);
            File.WriteAllLines(Path.Combine(ExtractScriptsAction.ScriptsFolder, MachineListFile), names);
            return ResultState.Success;
        }
    }
}
