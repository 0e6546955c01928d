// Stand-in: the actions library's work on the VASA provider of the EvveVex servers (install and
// update, synchronization between providers, whether it runs, its logs), on the in-memory estate.
// The provider's setup is read for real (Stubs.Estate.InstallerFile); installing puts the product,
// the provider and its service on the estate machine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.VasaProvider
{
    /// <summary>
    /// What installing the VASA provider did.
    /// </summary>
    public class VasaProviderInstallResult : RemoteActionResult
    {
    }

    /// <summary>
    /// Runs the VASA provider's setup <see cref="Installer"/> (a local file) on ComputerName: the
    /// provider listens on <see cref="Port"/> and its service account gets
    /// <see cref="DcsVasaPassword"/>. A fresh install makes the provider's certificate, service
    /// (running) and log folder; an update (<see cref="IsUpdate"/>) raises the installed provider
    /// to the setup's version and keeps its certificate, service, providers it synchronizes with
    /// and storage arrays. Either writes a setup log to the provider's log folder. Failed when a
    /// fresh install finds the provider installed, an update finds none or one not older than the
    /// setup, or the password is empty; an unreadable setup throws.
    /// </summary>
    public class VasaProviderInstallAction : RemoteAction<VasaProviderInstallResult>
    {
        /// <summary>The upgrade code of the package the provider's setup installs (a package setup keeps its own).</summary>
        public static readonly Guid UpgradeCode = new Guid("CC74308A-C90A-4DAB-A4FE-2A0DA6973238");

        public string Installer { get; set; }

        public string DcsVasaPassword { get; set; }

        public ushort Port { get; set; }

        public bool IsUpdate { get; set; }

        public override VasaProviderInstallResult Execute()
        {
            var machine = Connect();
            var setup = InstallerFile.Read(Installer);
            var code = setup.IsMsi && setup.UpgradeCode != Guid.Empty ? setup.UpgradeCode : UpgradeCode;
            lock (machine.Sync)
            {
                var installed = machine.FindProduct(code);
                var refused = IsUpdate ? installed == null || installed.Version >= setup.Version : installed != null;
                if (refused || string.IsNullOrEmpty(DcsVasaPassword))
                    return new VasaProviderInstallResult { State = ResultState.Failed };
                var product = setup.ToProduct<EstateProduct>(machine.SystemDrive);
                product.UpgradeCode = code;
                ProductInstall.Replace(machine, product, p => p.UpgradeCode == code);
                var provider = machine.EvveVex.VasaProvider ??= new EstateVasaProvider();
                provider.Version = product.Version;
                provider.Port = Port;
                provider.Password = DcsVasaPassword;
                provider.IsRunning = true;
                provider.LogFolder = product.InstallLocation + "\\Logs";
                if (!provider.Nodes.Any(n => ExecutiveRules.SameHost(n, machine.FullyQualifiedName)))
                    provider.Nodes.Add(machine.FullyQualifiedName);
                provider.Certificate ??= new EstateCertificate
                {
                    Store = "My",
                    Subject = "CN=" + machine.FullyQualifiedName,
                    Thumbprint = Convert.ToHexString(SHA1.HashData(RandomNumberGenerator.GetBytes(32)))
                };
                if (!machine.Services.TryGetValue(EstateVasaProvider.ServiceName, out var service))
                {
                    machine.Services.Add(EstateVasaProvider.ServiceName, service = new EstateService(EstateVasaProvider.ServiceName, ServiceStartMode.Automatic, ServiceControllerStatus.Stopped)
                    {
                        DisplayName = product.Name,
                        ImagePath = product.InstallLocation + "\\DcsVasa.exe"
                    });
                }
                machine.StartService(service.Name);
                var log = $"{machine.LocalTime:u} {(IsUpdate ? "Updated" : "Installed")} {product.Name} {product.Version} on {machine.FullyQualifiedName}, listening on port {Port}.\r\n";
                machine.WriteFile($"{provider.LogFolder}\\Setup-{machine.LocalTime:yyyyMMddHHmmssfff}.log", Encoding.UTF8.GetBytes(log));
            }
            return new VasaProviderInstallResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Joins the VASA provider of <see cref="VasaProviderHost"/> to the providers that the one of
    /// <see cref="ExistingVasaProviderHost"/> synchronizes with, both listening on
    /// <see cref="Port"/>: every provider of the set then lists all of them and shares their
    /// storage arrays. The providers talk to each other, so no account is needed; Failed when
    /// either does not run there.
    /// </summary>
    public class SyncVasaProviderInstallAction
    {
        public string ExistingVasaProviderHost { get; set; }

        public string VasaProviderHost { get; set; }

        public ushort Port { get; set; }

        public RemoteActionResult Execute()
        {
            var existing = VasaRules.RunningOn(ExistingVasaProviderHost, Port);
            var joining = VasaRules.RunningOn(VasaProviderHost, Port);
            if (existing == null || joining == null)
                return new RemoteActionResult { State = ResultState.Failed };
            var nodes = new[] { existing, joining }.SelectMany(m => Read(m, p => p.Nodes.Append(m.FullyQualifiedName))).ToList();
            var arrays = new[] { existing, joining }.SelectMany(m => Read(m, p => p.StorageArrays)).ToList();
            foreach (var node in nodes.Select(ExecutiveRules.FindMachine).Where(m => m != null).Distinct())
            {
                lock (node.Sync)
                {
                    var provider = node.EvveVex.VasaProvider;
                    if (provider == null)
                        continue;
                    provider.Nodes.AddRange(nodes.Where(n => !provider.Nodes.Any(o => ExecutiveRules.SameHost(o, n))).Distinct(StringComparer.OrdinalIgnoreCase));
                    provider.StorageArrays.AddRange(arrays.Where(a => !provider.StorageArrays.Any(o => ExecutiveRules.SameHost(o, a))).Distinct(StringComparer.OrdinalIgnoreCase));
                }
            }
            return new RemoteActionResult { State = ResultState.Success };
        }

        private static string[] Read(EstateMachine machine, Func<EstateVasaProvider, IEnumerable<string>> read)
        {
            lock (machine.Sync)
            {
                return read(machine.EvveVex.VasaProvider).ToArray();
            }
        }
    }

    /// <summary>
    /// Whether the VASA provider of ComputerName is installed and runs (see VasaRules.IsRunning).
    /// </summary>
    public class VasaProviderIsRunningPrerequisite : RemoteAction<RemoteActionResult>
    {
        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                return new RemoteActionResult { State = StateOf(VasaRules.IsRunning(machine, machine.EvveVex.VasaProvider)) };
            }
        }
    }

    /// <summary>
    /// Deletes the log files of the VASA provider of ComputerName (those in its log folder); a
    /// machine without the provider has none to delete.
    /// </summary>
    public class CleanUpVasaLogsInstallAction : RemoteAction<RemoteActionResult>
    {
        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                var folder = machine.EvveVex.VasaProvider?.LogFolder;
                if (!string.IsNullOrEmpty(folder))
                {
                    foreach (var file in machine.ListFiles(folder))
                        machine.DeleteFile(file);
                }
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }
}
