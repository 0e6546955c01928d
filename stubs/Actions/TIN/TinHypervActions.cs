// Stand-in: the trial appliance (TIN) actions on this machine as a Hyper-V host: the Hyper-V
// check and install, the host and its virtual switches, deploying the appliance VMs, adding their
// disks, and provisioning their guests, on the estate machine added under a local name.
using System;
using System.Linq;
using EvveVex.Integrations.Common.Management;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.TIN
{
    /// <summary>
    /// Whether Hyper-V can run here, and whether it is installed completely.
    /// </summary>
    public class TinHyperVPrerequisiteResult : RemoteActionResult
    {
        /// <summary>Whether the Hyper-V role and its PowerShell module are both installed.</summary>
        public bool IsHyperVInstalledCompletely { get; set; }
    }

    /// <summary>
    /// Checks this machine for Hyper-V: Success when it is installed completely or can be
    /// installed (a 64-bit Windows), else Failed.
    /// </summary>
    public class TinHyperVPrerequisite : RemoteAction<TinHyperVPrerequisiteResult>
    {
        /// <summary>The Windows features Hyper-V is made of here: the role and its PowerShell module.</summary>
        internal static readonly string[] Features = { "Hyper-V", "Hyper-V-PowerShell" };

        public override TinHyperVPrerequisiteResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                var installed = Features.All(machine.Features.Contains);
                return new TinHyperVPrerequisiteResult { State = StateOf(installed || machine.Is64Bit), IsHyperVInstalledCompletely = installed };
            }
        }
    }

    /// <summary>
    /// What installing Hyper-V did.
    /// </summary>
    public class TinHypervInstallResult : RemoteActionResult
    {
        /// <summary>Whether the machine must restart before Hyper-V runs.</summary>
        public bool IsRestartNeeded { get; set; }
    }

    /// <summary>
    /// Installs the Hyper-V role and its PowerShell module on this machine; a new role leaves a
    /// restart pending. Failed on a 32-bit Windows.
    /// </summary>
    public class TinHypervInstallAction : RemoteAction<TinHypervInstallResult>
    {
        public override TinHypervInstallResult Execute()
        {
            var machine = Connect();
            if (!machine.Is64Bit)
                return new TinHypervInstallResult { State = ResultState.Failed };
            var role = new ServerFeatureInstallAction { ComputerName = ComputerName, Credential = Credential, Feature = ServerComponent.HyperVFeature }.Execute();
            lock (machine.Sync)
            {
                machine.Features.Add(TinHyperVPrerequisite.Features[1]);
            }
            return new TinHypervInstallResult { State = role.State, IsRestartNeeded = role.RestartRequired };
        }
    }

    /// <summary>
    /// Reaching the Hyper-V host.
    /// </summary>
    public class TinHypervGetVmHostResult : RemoteActionResult
    {
    }

    /// <summary>
    /// Reaches this machine as a Hyper-V host: Success when Hyper-V is installed and no restart
    /// is pending, else Failed.
    /// </summary>
    public class TinHypervGetVmHostAction : RemoteAction<TinHypervGetVmHostResult>
    {
        public override TinHypervGetVmHostResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                return new TinHypervGetVmHostResult { State = StateOf(machine.Features.Contains(TinHyperVPrerequisite.Features[0]) && !machine.RebootPending) };
            }
        }
    }

    /// <summary>
    /// A virtual switch of the host.
    /// </summary>
    public class TinHypervVirtualSwitch
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// The virtual switches of the host.
    /// </summary>
    public class TinHypervVirtualSwitchResult : RemoteActionResult
    {
        public TinHypervVirtualSwitch[] Switches { get; set; }
    }

    /// <summary>
    /// Lists the virtual switches of this machine.
    /// </summary>
    public class TinHypervGetVirtualSwitchAction : RemoteAction<TinHypervVirtualSwitchResult>
    {
        public override TinHypervVirtualSwitchResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                return new TinHypervVirtualSwitchResult
                {
                    State = ResultState.Success,
                    Switches = machine.Hyperv.Switches.Select(s => new TinHypervVirtualSwitch { Id = s.Id, Name = s.Name }).ToArray()
                };
            }
        }
    }

    /// <summary>
    /// Deploys the appliance VM evvevex_<see cref="VmName"/> on this machine from the image
    /// folder <see cref="SrcPath"/> (read for real), its files placed in <see cref="DestPath"/>,
    /// with <see cref="MemoryMb"/> of memory, attached to the switch <see cref="SwitchName"/>,
    /// and starts it; its guest takes <see cref="GuestUser"/> with <see cref="GuestPassword"/>.
    /// Failed when the image folder holds no disk image, the switch is not there, or the VM is
    /// there already.
    /// </summary>
    public class TinHypervDeployAction : RemoteAction<RemoteActionResult>
    {
        public string SrcPath { get; set; }

        public string DestPath { get; set; }

        public string VmName { get; set; }

        public string GuestUser { get; set; }

        public string GuestPassword { get; set; }

        public int MemoryMb { get; set; }

        public string SwitchName { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            var images = TinRules.Images(SrcPath);
            lock (machine.Sync)
            {
                if (images.Length == 0 || !machine.Hyperv.Switches.Any(s => string.Equals(s.Name, SwitchName, StringComparison.OrdinalIgnoreCase)))
                    return new RemoteActionResult { State = ResultState.Failed };
                var appliance = TinRules.Deploy(machine, VmName, DestPath, images, GuestUser, GuestPassword, MemoryMb);
                if (appliance != null)
                    appliance.SwitchName = SwitchName;
                return new RemoteActionResult { State = StateOf(appliance != null) };
            }
        }
    }

    /// <summary>
    /// Adds a new virtual disk of <see cref="Size"/> bytes, in its data root, to the appliance
    /// VM <see cref="VmName"/> of this machine; Failed when there is no such VM.
    /// </summary>
    public class TinHypervAddDiskAction : RemoteAction<RemoteActionResult>
    {
        public string VmName { get; set; }

        public ulong Size { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                var appliance = EstateTinHost.Of(machine).Find(VmName);
                var vm = appliance == null ? null : machine.VirtualMachines.FirstOrDefault(v => v.Id == appliance.VirtualMachineId);
                if (vm == null || Size == 0)
                    return new RemoteActionResult { State = ResultState.Failed };
                appliance.Disks.Add(new EstateTinDisk { Path = TinRules.Combine(vm.DataRoot, $"{vm.Name}-data{appliance.Disks.Count}.vhdx"), Size = Size });
                return new RemoteActionResult { State = ResultState.Success };
            }
        }
    }

    /// <summary>
    /// Writes the list of the appliance's machines on this host for the guests' hosts files (see
    /// ExtractScriptsAction.ScriptsFolder); Failed when no appliance VM runs.
    /// </summary>
    public class TinHypervPrepareHostFileAction : RemoteAction<RemoteActionResult>
    {
        public override RemoteActionResult Execute() => new RemoteActionResult { State = TinRules.PrepareMachineList(Connect()) };
    }

    /// <summary>
    /// Makes the Linux appliance guests of this machine ready to take files and scripts from the
    /// host (the guest services of their VMs turned on); Failed when none runs.
    /// </summary>
    public class TinHypervPrepareLinuxProvisionAction : RemoteAction<RemoteActionResult>
    {
        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                var linux = EstateTinHost.Of(machine).Appliances.Where(a => a.IsLinux && a.IsRunning).ToArray();
                foreach (var appliance in linux)
                    appliance.LinuxProvisionPrepared = true;
                return new RemoteActionResult { State = StateOf(linux.Length > 0) };
            }
        }
    }

    /// <summary>
    /// Runs <see cref="ScriptFiles"/> in the guest of the appliance VM <see cref="VmName"/> of
    /// this machine as <see cref="GuestUser"/> (see TinRules.Provision for when it fails).
    /// </summary>
    public class TinHypervProvisionAction : RemoteAction<RemoteActionResult>
    {
        public string VmName { get; set; }

        public string GuestUser { get; set; }

        public string GuestPassword { get; set; }

        public string[] ScriptFiles { get; set; }

        public override RemoteActionResult Execute() => new RemoteActionResult { State = TinRules.Provision(Connect(), VmName, GuestUser, GuestPassword, ScriptFiles) };
    }
}
