// Stand-in: the actions library's work on the EvveVex vCenter plug-in of an EvveVex server
// (install or update, and the name it shows in vCenter), on the in-memory estate. The plug-in's
// setup is read for real (Stubs.Estate.InstallerFile).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.vCenterPlugin
{
    /// <summary>
    /// What installing the plug-in did: whether the machine must restart to finish it.
    /// </summary>
    public class VCPInstallResult : RemoteActionResult
    {
        public bool RebootRequired { get; set; }
    }

    /// <summary>
    /// Runs the plug-in's setup <see cref="Installer"/> (a local file) on ComputerName: the plug-in
    /// is installed under its product code, or an older one raised to the setup's version, keeping
    /// its name. Replacing the files of an installed plug-in needs a restart, which is then pending
    /// (RebootRequired). A newer plug-in installed throws InvalidOperationException; an unreadable
    /// setup throws.
    /// </summary>
    public class VCPInstallAction : RemoteAction<VCPInstallResult>
    {
        /// <summary>The product code the plug-in's setup registers it under (a package setup keeps its own).</summary>
        public static readonly Guid ProductCode = new Guid("7D893440-5480-4017-ACAF-EB73593D001E");

        public string Installer { get; set; }

        public override VCPInstallResult Execute()
        {
            var machine = Connect();
            var setup = InstallerFile.Read(Installer);
            var code = setup.IsMsi && setup.ProductCode != Guid.Empty ? setup.ProductCode : ProductCode;
            bool rebootRequired;
            lock (machine.Sync)
            {
                var product = setup.ToProduct<EstateProduct>(machine.SystemDrive);
                product.ProductCode = code;
                var replaced = machine.Products.Any(p => p.ProductCode == code);
                ProductInstall.Replace(machine, product, p => p.ProductCode == code);
                var plugin = machine.EvveVex.VCenterPlugin;
                rebootRequired = replaced && plugin != null;
                machine.EvveVex.VCenterPlugin = new EstateVCenterPlugin { Name = plugin?.Name ?? product.Name, Version = product.Version };
                if (rebootRequired)
                {
                    machine.RebootPending = true;
                    machine.RebootPendingReason = HostContext.PendingRebootResponse.PendingFileRenameOperations.ToString();
                }
            }
            return new VCPInstallResult { State = ResultState.Success, RebootRequired = rebootRequired };
        }
    }

    /// <summary>
    /// What naming the plug-in did.
    /// </summary>
    public class VCPSetNameResult : RemoteActionResult
    {
    }

    /// <summary>
    /// Runs the library's script <see cref="ScriptName"/> on ComputerName (as PowerShellExecuteAction
    /// does) to give the installed plug-in the name in the parameter NewPluginName, writing what it
    /// did to the file in the parameter LogPath (when given). Failed when the script cannot run,
    /// no plug-in is installed or the name is empty.
    /// </summary>
    public class VCPSetNameAction : RemoteAction<VCPSetNameResult>
    {
        public string ScriptName { get; set; }

        public Dictionary<string, string> Parameters { get; set; }

        public override VCPSetNameResult Execute()
        {
            var run = new PowerShellExecuteAction { ComputerName = ComputerName, Credential = Credential, ScriptName = ScriptName, Parameters = Parameters }.Execute();
            if (run.State != ResultState.Success)
                return new VCPSetNameResult { State = ResultState.Failed };
            var parameters = Parameters ?? new Dictionary<string, string>();
            parameters.TryGetValue("NewPluginName", out var name);
            parameters.TryGetValue("LogPath", out var logPath);
            var machine = Connect();
            lock (machine.Sync)
            {
                var plugin = machine.EvveVex.VCenterPlugin;
                var done = plugin != null && !string.IsNullOrWhiteSpace(name);
                var log = done ? $"{machine.LocalTime:u} The vCenter plug-in '{plugin.Name}' is now named '{name}'.\r\n"
                    : $"{machine.LocalTime:u} The vCenter plug-in was not named: {(plugin == null ? "it is not installed" : "no name was given")}.\r\n";
                if (done)
                    plugin.Name = name;
                if (!string.IsNullOrWhiteSpace(logPath))
                    machine.WriteFile(logPath, Encoding.UTF8.GetBytes(log));
                return new VCPSetNameResult { State = StateOf(done) };
            }
        }
    }
}
