// Stand-in: the actions library's checks of installed software (products by upgrade or product
// code, the EvveVex console and server, Windows hotfixes, Windows features), reading the installed
// products, hotfixes and features of the in-memory estate machine.
using System;
using System.IO;
using System.Linq;
using EvveVex.Integrations.Common.Management;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.Validation
{
    /// <summary>
    /// The version of the product found; null when none is installed.
    /// </summary>
    public class ProductResult : RemoteActionResult
    {
        public Version DetectedVersion { get; set; }

        internal static ProductResult Of(EstateProduct product)
        {
            return new ProductResult { State = product != null ? ResultState.Success : ResultState.Failed, DetectedVersion = product?.Version };
        }
    }

    /// <summary>
    /// Whether a product of the upgrade code <see cref="MsiPackageUpgradeCode"/> is installed on
    /// ComputerName (Success, with its highest version).
    /// </summary>
    public class ProductPrerequisite : RemoteAction<ProductResult>
    {
        public Guid MsiPackageUpgradeCode { get; set; }

        public override ProductResult Execute() => ProductResult.Of(Connect().FindProduct(MsiPackageUpgradeCode));
    }

    /// <summary>
    /// Whether the Visual C++ redistributable of the upgrade code <see cref="UpgradeCode"/> is
    /// installed on ComputerName (Success, with its version).
    /// </summary>
    public class VisualCRedistributablePrerequisite : RemoteAction<ProductResult>
    {
        public Guid UpgradeCode { get; set; }

        public override ProductResult Execute() => ProductResult.Of(Connect().FindProduct(UpgradeCode));
    }

    /// <summary>
    /// Whether a product is installed on ComputerName under the product code
    /// <see cref="ProductCode"/> (a GUID, with or without braces), as programs not installed from
    /// a package are registered (Success, with its version). A code that is no GUID finds nothing.
    /// </summary>
    public class NonMsiProductPrerequisite : RemoteAction<ProductResult>
    {
        public string ProductCode { get; set; }

        public override ProductResult Execute()
        {
            var machine = Connect();
            if (!Guid.TryParse(ProductCode, out var code))
                return ProductResult.Of(null);
            lock (machine.Sync)
            {
                return ProductResult.Of(machine.Products.Where(p => p.ProductCode == code).OrderByDescending(p => p.Version).FirstOrDefault());
            }
        }
    }

    /// <summary>
    /// The EvveVex software found: its build, name, product type and installed parts; a null
    /// build when none is installed.
    /// </summary>
    public class ExecutiveConsoleResult : RemoteActionResult
    {
        public Version ProductBuild { get; set; }

        public string ProductName { get; set; }

        public string ProductType { get; set; }

        public bool ServerInstalled { get; set; }

        public bool ConsoleInstalled { get; set; }

        public bool CmdletsInstalled { get; set; }
    }

    /// <summary>
    /// Finds the EvveVex software on ComputerName; Success when the console can go there (no
    /// EvveVex server is installed), Failed when the server is.
    /// </summary>
    public class ExecutiveConsolePrerequisite : RemoteAction<ExecutiveConsoleResult>
    {
        public override ExecutiveConsoleResult Execute()
        {
            var machine = Connect();
            var product = EstateEvveVexProduct.Find(machine, EvveVexProductKind.Executive);
            lock (machine.Sync)
            {
                var server = product?.Parts.Contains(EstateEvveVexProduct.Server) == true;
                return new ExecutiveConsoleResult
                {
                    State = StateOf(!server),
                    ProductBuild = product?.Version,
                    ProductName = product?.Name,
                    ProductType = product?.ProductType,
                    ServerInstalled = server,
                    ConsoleInstalled = product?.Parts.Contains(EstateEvveVexProduct.Console) == true,
                    CmdletsInstalled = product?.Parts.Contains(EstateEvveVexProduct.Cmdlets) == true
                };
            }
        }
    }

    /// <summary>
    /// The Windows hotfixes an EvveVex product needs that are missing, and the local file that
    /// lists them (null when none is missing).
    /// </summary>
    public class ProductHotfixesPrerequisiteResult : RemoteActionResult
    {
        public string[] Hotfixes { get; set; }

        public string FilePath { get; set; }

        /// <summary>
        /// Compares the hotfixes installed on the machine with those needed; missing ones fail
        /// the check and are written, one a line, to a file named after the product and the
        /// machine in the local temporary folder.
        /// </summary>
        internal static ProductHotfixesPrerequisiteResult Of(EstateMachine machine, string product)
        {
            var missing = Missing(machine);
            if (missing.Length == 0)
                return new ProductHotfixesPrerequisiteResult { State = ResultState.Success, Hotfixes = missing };
            var name = string.Concat(machine.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ':' ? '_' : c));
            var file = Path.Combine(Path.GetTempPath(), $"{product}-MissingHotfixes-{name}.txt");
            File.WriteAllLines(file, missing);
            return new ProductHotfixesPrerequisiteResult { State = ResultState.Failed, Hotfixes = missing, FilePath = file };
        }

        /// <summary>The hotfixes of ExecutiveHotfixesPrerequisite.Hotfixes the machine lacks.</summary>
        internal static string[] Missing(EstateMachine machine)
        {
            lock (machine.Sync)
            {
                return (ExecutiveHotfixesPrerequisite.Hotfixes ?? new string[0]).Where(h => !machine.Hotfixes.Contains(h)).ToArray();
            }
        }
    }

    /// <summary>
    /// Whether the Windows hotfixes the EvveVex server software needs are installed on ComputerName.
    /// </summary>
    public class SANsymphonyHotfixesPrerequisite : RemoteAction<ProductHotfixesPrerequisiteResult>
    {
        public override ProductHotfixesPrerequisiteResult Execute() => ProductHotfixesPrerequisiteResult.Of(Connect(), "EvveVexServer");
    }

    /// <summary>
    /// Whether the Windows hotfixes the host integration kit needs are installed on ComputerName.
    /// </summary>
    public class IntegrationKitHotfixesPrerequisite : RemoteAction<ProductHotfixesPrerequisiteResult>
    {
        public override ProductHotfixesPrerequisiteResult Execute() => ProductHotfixesPrerequisiteResult.Of(Connect(), "IntegrationKit");
    }

    /// <summary>
    /// The needed hotfixes that are missing.
    /// </summary>
    public class ExecutiveHotfixesResult : RemoteActionResult
    {
        public string[] MissingHotfixes { get; set; }
    }

    /// <summary>
    /// Whether the Windows hotfixes in <see cref="Hotfixes"/> are installed on ComputerName.
    /// </summary>
    public class ExecutiveHotfixesPrerequisite : RemoteAction<ExecutiveHotfixesResult>
    {
        /// <summary>
        /// The Windows hotfixes (KB ids) that EvveVex software needs, the server and the host
        /// integration kit alike; a run sets them (none by default).
        /// </summary>
        public static string[] Hotfixes { get; set; } = new string[0];

        public override ExecutiveHotfixesResult Execute()
        {
            var missing = ProductHotfixesPrerequisiteResult.Missing(Connect());
            return new ExecutiveHotfixesResult { State = StateOf(missing.Length == 0), MissingHotfixes = missing };
        }
    }

    /// <summary>
    /// Whether the Windows feature <see cref="Feature"/> is installed on ComputerName.
    /// </summary>
    public class ServerFeaturePrerequisite : RemoteAction<RemoteActionResult>
    {
        public ServerComponent Feature { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                return new RemoteActionResult { State = StateOf(machine.Features.Contains(FeatureName(Feature))) };
            }
        }

        /// <summary>The Windows name of a feature (as Install-WindowsFeature takes it).</summary>
        internal static string FeatureName(ServerComponent feature)
        {
            switch (feature)
            {
                case ServerComponent.MultipathFeature:
                    return MpioPrerequisite.Feature;
                case ServerComponent.FailoverClustering:
                    return ClusterRules.Feature;
                case ServerComponent.FileServer:
                    return "FS-FileServer";
                case ServerComponent.NfsServices:
                    return "FS-NFS-Service";
                case ServerComponent.DedupeFeature:
                    return "FS-Data-Deduplication";
                case ServerComponent.HyperVFeature:
                    return "Hyper-V";
                default:
                    throw new ArgumentOutOfRangeException(nameof(feature), feature, null);
            }
        }
    }
}
