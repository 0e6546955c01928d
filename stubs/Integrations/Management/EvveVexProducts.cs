// Stand-in: the installed EvveVex products as a host's management connection reports them, each
// read from an installed product of the estate machine (put there by the EvveVex setup, the
// integration kit setup or a package install).
using System;
using System.Linq;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.Integrations.Common.Management
{
    /// <summary>
    /// An installed EvveVex product: its name and build.
    /// </summary>
    public abstract class EvveVexProduct
    {
        /// <summary>The name the product is installed under.</summary>
        public string ProductName { get; private set; }

        /// <summary>The installed version.</summary>
        public Version ProductBuild { get; private set; }

        /// <summary>
        /// The EvveVex product an installed product is, of the most specific kind; null when it is
        /// none of them.
        /// </summary>
        internal static EvveVexProduct Read(EstateProduct installed)
        {
            EvveVexProduct product = null;
            if (installed is EstateEvveVexProduct evveVex && evveVex.Kind == EvveVexProductKind.IntegrationKit)
            {
                product = new IntegrationKit
                {
                    MpioInstalled = evveVex.Parts.Contains(EstateEvveVexProduct.Mpio),
                    VssInstalled = evveVex.Parts.Contains(EstateEvveVexProduct.Vss)
                };
            }
            else if (installed is EstateEvveVexProduct software && software.Kind == EvveVexProductKind.Executive)
            {
                product = MaxParallel.ProductTypes.Contains(software.ProductType ?? string.Empty, StringComparer.OrdinalIgnoreCase) ? new MaxParallel()
                    : SANsymphony.ProductTypes.Contains(software.ProductType ?? string.Empty, StringComparer.OrdinalIgnoreCase) ? new SANsymphony()
                    : new Executive();
            }
            else if (installed.UpgradeCode == SmpRules.UpgradeCode)
            {
                product = new StorageManagementProvider();
            }
            if (product != null)
            {
                product.ProductName = installed.Name;
                product.ProductBuild = installed.Version;
            }
            return product;
        }
    }

    /// <summary>
    /// The EvveVex server software (server, console or cmdlets) of any product type.
    /// </summary>
    public class Executive : EvveVexProduct
    {
    }

    /// <summary>
    /// The EvveVex server software installed as the storage server product (product type
    /// Standard or VSAN, or the parallel I/O product that derives from it).
    /// </summary>
    public class SANsymphony : Executive
    {
        internal static readonly string[] ProductTypes = { "Standard", "VSAN" };
    }

    /// <summary>
    /// The EvveVex server software installed as the parallel I/O product (product type Parallel
    /// or ParallelSql), a storage server product of its own kind.
    /// </summary>
    public class MaxParallel : SANsymphony
    {
        internal static new readonly string[] ProductTypes = { "Parallel", "ParallelSql" };
    }

    /// <summary>
    /// The host integration kit and the parts of it installed.
    /// </summary>
    public class IntegrationKit : EvveVexProduct
    {
        /// <summary>Whether its multipath I/O part is installed.</summary>
        public bool MpioInstalled { get; internal set; }

        /// <summary>Whether its snapshot (VSS) provider part is installed.</summary>
        public bool VssInstalled { get; internal set; }
    }

    /// <summary>
    /// The EvveVex storage management provider, installed from its package.
    /// </summary>
    public class StorageManagementProvider : EvveVexProduct
    {
    }
}
