// Stand-in: the actions library's installer work. Installer files are read for real (an .msi from
// its Property table, a setup .exe from its version resource: see Stubs.Estate.InstallerFile);
// installing puts the product, as read, into the installed products of the estate machine, and a
// Windows feature into its installed features.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EvveVex.Integrations.Common.Management;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.Installation
{
    /// <summary>
    /// The version of a local installer and the licence text that goes with it.
    /// </summary>
    public class ProductVersionInstallResult : RemoteActionResult
    {
        public Version Version { get; set; }

        /// <summary>The licence file found, or null.</summary>
        public string EulaFilePath { get; set; }
    }

    /// <summary>
    /// Reads the version of the local installer <see cref="Installer"/> (the product version of a
    /// setup program, the ProductVersion of a package) and finds its licence: the first file named
    /// EULA* beside the installer, else in <see cref="InstallPath"/> (where an installed copy keeps
    /// it). An unreadable installer throws (FileNotFoundException, InvalidDataException).
    /// </summary>
    public class ProductVersionInstallAction : RemoteAction<ProductVersionInstallResult>
    {
        public string Installer { get; set; }

        /// <summary>The local folder the product installs to.</summary>
        public string InstallPath { get; set; }

        public override ProductVersionInstallResult Execute()
        {
            var installer = InstallerFile.Read(Installer);
            var eula = new[] { Path.GetDirectoryName(Path.GetFullPath(Installer)), InstallPath }
                .Where(folder => !string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                .Select(folder => Directory.GetFiles(folder, "EULA*", new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive }).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault())
                .FirstOrDefault(file => file != null);
            return new ProductVersionInstallResult { State = ResultState.Success, Version = installer.Version, EulaFilePath = eula };
        }
    }

    /// <summary>
    /// The properties of a package, by name (values are strings).
    /// </summary>
    public class GetMsiPropertiesInstallResult : RemoteActionResult
    {
        public IDictionary<string, object> Properties { get; set; }
    }

    /// <summary>
    /// Reads the Property table of the local package <see cref="MsiPackage"/>; a file that is
    /// not a package throws InvalidDataException.
    /// </summary>
    public class GetMsiPropertiesInstallAction : RemoteAction<GetMsiPropertiesInstallResult>
    {
        public string MsiPackage { get; set; }

        public override GetMsiPropertiesInstallResult Execute()
        {
            var package = InstallerFile.Read(MsiPackage);
            if (!package.IsMsi)
                throw new InvalidDataException($"'{MsiPackage}' is not a Windows Installer package.");
            return new GetMsiPropertiesInstallResult { State = ResultState.Success, Properties = package.Properties };
        }
    }

    /// <summary>
    /// Installs the local package <see cref="MsiPackage"/> on ComputerName, as msiexec does: a
    /// product of the same upgrade code and an older version is replaced, one of the same version
    /// is left as it is, and a newer one makes the install throw InvalidOperationException (a
    /// newer version is installed). <see cref="Options"/> are public properties (NAME=value,
    /// values quoted with "" for a quote); a malformed one throws ArgumentException, as msiexec
    /// refuses the command line.
    /// </summary>
    public class InstallMsiPackageInstallAction : RemoteAction<RemoteActionResult>
    {
        private static readonly Regex PropertyOptions = new Regex("^\\s*([A-Za-z_][A-Za-z0-9_.]*=(\"([^\"]|\"\")*\"|[^\\s\"]*)(\\s+|$))*$");

        public string MsiPackage { get; set; }

        public string Options { get; set; }

        /// <summary>Installs for every user of the machine (ALLUSERS=1); the estate keeps one product list per machine either way.</summary>
        public bool AllUsers { get; set; }

        public override RemoteActionResult Execute()
        {
            if (!PropertyOptions.IsMatch(Options ?? string.Empty))
                throw new ArgumentException($"Invalid command line options '{Options}'.", nameof(Options));
            var machine = Connect();
            var package = InstallerFile.Read(MsiPackage);
            if (!package.IsMsi)
                throw new InvalidDataException($"'{MsiPackage}' is not a Windows Installer package.");
            lock (machine.Sync)
            {
                ProductInstall.Replace(machine, package.ToProduct<EstateProduct>(machine.SystemDrive),
                    p => package.UpgradeCode != Guid.Empty ? p.UpgradeCode == package.UpgradeCode : p.ProductCode == package.ProductCode);
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// What the EvveVex setup returned.
    /// </summary>
    public class ExecutiveInstallResult : RemoteActionResult
    {
        /// <summary>
        /// The setup's exit code: 0 done; 1605 an update of software that is not installed;
        /// 1638 a fresh install over installed software, or an update to a version not newer.
        /// </summary>
        public int ReturnCode { get; set; }
    }

    /// <summary>
    /// Runs the EvveVex setup program <see cref="Installer"/> (a local file) on ComputerName. A
    /// fresh install puts the software as the setup names it, of <see cref="ProductType"/>, with
    /// the console and cmdlets alone when <see cref="ConsoleOnly"/> or <see cref="CmdletsOnly"/>,
    /// else the server alone when <see cref="ServerOnly"/>, else server, console and cmdlets. An
    /// update (<see cref="UpdateMode"/>) raises the installed software to the setup's version,
    /// adding the parts asked for. Installing the server needs a restart: the setup restarts the
    /// machine, or leaves the restart pending when <see cref="NoRestart"/>. A non-zero exit code
    /// fails, and throws InvalidOperationException when <see cref="ThrowIfReturnNotNull"/>.
    /// </summary>
    public class ExecutiveInstallAction : RemoteAction<ExecutiveInstallResult>
    {
        internal const int UnknownProduct = 1605;

        internal const int OtherVersionInstalled = 1638;

        public string Installer { get; set; }

        /// <summary>The product type key (Standard, VSAN, ParallelSql...); an update keeps the installed one when null.</summary>
        public string ProductType { get; set; }

        public bool ServerOnly { get; set; }

        public bool ConsoleOnly { get; set; }

        public bool CmdletsOnly { get; set; }

        public bool UpdateMode { get; set; }

        public bool NoRestart { get; set; }

        /// <summary>Shows the setup's own windows on the machine instead of running it silently.</summary>
        public bool FullUI { get; set; }

        public bool ThrowIfReturnNotNull { get; set; }

        /// <summary>How long to wait for the setup, in milliseconds (the estate's setup ends at once).</summary>
        public int TimeOut { get; set; }

        public override ExecutiveInstallResult Execute()
        {
            var machine = Connect();
            var setup = InstallerFile.Read(Installer);
            var returnCode = 0;
            lock (machine.Sync)
            {
                var installed = EstateEvveVexProduct.Find(machine, EvveVexProductKind.Executive);
                if (UpdateMode ? installed == null : installed != null)
                    returnCode = UpdateMode ? UnknownProduct : OtherVersionInstalled;
                else if (installed != null && installed.Version >= setup.Version)
                    returnCode = OtherVersionInstalled;
                else
                    Install(machine, setup, installed);
            }
            if (returnCode != 0 && ThrowIfReturnNotNull)
                throw new InvalidOperationException($"The setup {Installer} exited with code {returnCode} on {machine.Name}.");
            return new ExecutiveInstallResult { State = StateOf(returnCode == 0), ReturnCode = returnCode };
        }

        private void Install(EstateMachine machine, InstallerFile setup, EstateEvveVexProduct installed)
        {
            var product = setup.ToProduct<EstateEvveVexProduct>(machine.SystemDrive);
            product.Kind = EvveVexProductKind.Executive;
            product.ProductType = ProductType ?? installed?.ProductType;
            if (ConsoleOnly || CmdletsOnly)
            {
                if (ConsoleOnly)
                    product.Parts.Add(EstateEvveVexProduct.Console);
                if (CmdletsOnly)
                    product.Parts.Add(EstateEvveVexProduct.Cmdlets);
            }
            else
            {
                product.Parts.Add(EstateEvveVexProduct.Server);
                if (!ServerOnly)
                    product.Parts.UnionWith(new[] { EstateEvveVexProduct.Console, EstateEvveVexProduct.Cmdlets });
            }
            if (installed != null)
            {
                product.Parts.UnionWith(installed.Parts);
                product.InstallLocation = installed.InstallLocation;
                machine.Products.Remove(installed);
            }
            machine.Products.Add(product);
            if (!product.Parts.Contains(EstateEvveVexProduct.Server))
                return;
            if (machine.EvveVex.Server == null)
                EstateServerGroup.Install(machine, product.Version, product.ProductType);
            else
                machine.EvveVex.Server.ProductBuild = product.Version;
            if (NoRestart)
                machine.RebootPending = true;
            else
                machine.Reboot();
        }
    }

    /// <summary>
    /// Runs the host integration kit's setup <see cref="Installer"/>, a file on ComputerName (or
    /// on this machine's disk when ComputerName is this machine), raising an older kit to the
    /// setup's version with the multipath I/O part when <see cref="InstallMpio"/> and the
    /// snapshot provider when <see cref="InstallProvider"/>. The multipath I/O part brings the
    /// Windows Multipath-IO feature, which leaves a restart pending when new. A newer kit
    /// installed throws InvalidOperationException.
    /// </summary>
    public class IntegrationKitInstallAction : RemoteAction<RemoteActionResult>
    {
        public string Installer { get; set; }

        public bool InstallMpio { get; set; }

        public bool InstallProvider { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            InstallerFile setup;
            if (machine.FileExists(Installer) || !IsLocal(ComputerName))
            {
                using (var content = new MemoryStream(machine.ReadFile(Installer)))
                {
                    setup = InstallerFile.Read(content, Installer);
                }
            }
            else
            {
                setup = InstallerFile.Read(Installer);
            }
            lock (machine.Sync)
            {
                var product = setup.ToProduct<EstateEvveVexProduct>(machine.SystemDrive);
                product.Kind = EvveVexProductKind.IntegrationKit;
                if (InstallMpio)
                    product.Parts.Add(EstateEvveVexProduct.Mpio);
                if (InstallProvider)
                    product.Parts.Add(EstateEvveVexProduct.Vss);
                ProductInstall.Replace(machine, product, p => p is EstateEvveVexProduct kit && kit.Kind == EvveVexProductKind.IntegrationKit);
                if (InstallMpio && machine.Features.Add(MpioPrerequisite.Feature))
                    machine.RebootPending = true;
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// What installing a Windows feature did.
    /// </summary>
    public class ServerFeatureInstallResult : RemoteActionResult
    {
        /// <summary>Whether the machine must restart for the feature to work.</summary>
        public bool RestartRequired { get; set; }
    }

    /// <summary>
    /// Installs the Windows feature <see cref="Feature"/> on ComputerName. A feature already
    /// there is left as it is; a new multipath I/O or Hyper-V feature needs a restart, which is
    /// then pending.
    /// </summary>
    public class ServerFeatureInstallAction : RemoteAction<ServerFeatureInstallResult>
    {
        public ServerComponent Feature { get; set; }

        public override ServerFeatureInstallResult Execute()
        {
            var machine = Connect();
            var restart = false;
            lock (machine.Sync)
            {
                if (machine.Features.Add(ServerFeaturePrerequisite.FeatureName(Feature)))
                    restart = Feature == ServerComponent.MultipathFeature || Feature == ServerComponent.HyperVFeature;
                if (restart)
                    machine.RebootPending = true;
            }
            return new ServerFeatureInstallResult { State = ResultState.Success, RestartRequired = restart };
        }
    }
}
