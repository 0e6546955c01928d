// Stand-in: what the trial appliance (TIN) deployment keeps on a Hyper-V or ESX host of the
// in-memory estate beyond the host's virtual machines: each appliance VM's guest account, switch
// or datastore, disks added, whether it runs, and the scripts provisioned into it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace EvveVex.SmartDeployment.Stubs.Estate
{
    /// <summary>
    /// The TIN data of one host machine (<see cref="Of"/>). Lock the machine's Sync around changes.
    /// </summary>
    public class EstateTinHost
    {
        /// <summary>The prefix the deployment gives the name of each appliance VM (hvsan1 runs as evvevex_hvsan1).</summary>
        public const string VmPrefix = "evvevex_";

        private static readonly ConditionalWeakTable<EstateMachine, EstateTinHost> Hosts = new ConditionalWeakTable<EstateMachine, EstateTinHost>();

        /// <summary>The TIN data of the machine, empty until a run or test fills it.</summary>
        public static EstateTinHost Of(EstateMachine machine) => Hosts.GetValue(machine, m => new EstateTinHost());

        /// <summary>The appliance VMs deployed on the host.</summary>
        public List<EstateTinAppliance> Appliances { get; } = new List<EstateTinAppliance>();

        /// <summary>The appliance VM of that name, with or without the prefix; null if none.</summary>
        public EstateTinAppliance Find(string vmName)
        {
            var name = vmName ?? string.Empty;
            return Appliances.FirstOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                || a.Name.Equals(VmPrefix + name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// An appliance VM: the host's virtual machine of <see cref="VirtualMachineId"/> and what TIN
    /// set up in it.
    /// </summary>
    public class EstateTinAppliance
    {
        public string VirtualMachineId { get; set; }

        public string Name { get; set; }

        /// <summary>The account of the guest image (administrator, root) and its password.</summary>
        public string GuestUser { get; set; }

        public string GuestPassword { get; set; }

        /// <summary>The Hyper-V switch it is attached to; null on ESX.</summary>
        public string SwitchName { get; set; }

        /// <summary>The ESX datastore that holds it; null on Hyper-V.</summary>
        public string DatastoreName { get; set; }

        /// <summary>Whether the guest is a Linux one (provisioned with shell scripts).</summary>
        public bool IsLinux { get; set; }

        public bool IsRunning { get; set; }

        /// <summary>Whether the Linux guest was made ready to take files and scripts from the host.</summary>
        public bool LinuxProvisionPrepared { get; set; }

        public List<EstateTinDisk> Disks { get; } = new List<EstateTinDisk>();

        /// <summary>The script files run in the guest, in order.</summary>
        public List<string> ProvisionedScripts { get; } = new List<string>();
    }

    /// <summary>
    /// A virtual disk of an appliance VM: the image's disks and those added.
    /// </summary>
    public class EstateTinDisk
    {
        public string Path { get; set; }

        /// <summary>Size in bytes.</summary>
        public ulong Size { get; set; }
    }
}
