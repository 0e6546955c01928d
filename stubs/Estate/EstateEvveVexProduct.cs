// Stand-in: the EvveVex products installed on an estate machine by their setup programs (the
// EvveVex server software and the host integration kit), with the parts each has installed.
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvveVex.SmartDeployment.Stubs.Estate
{
    /// <summary>
    /// Which EvveVex setup program installed a product.
    /// </summary>
    public enum EvveVexProductKind
    {
        /// <summary>The EvveVex server software (its server, console and cmdlets).</summary>
        Executive,

        /// <summary>The host integration kit (its multipath I/O and snapshot provider parts).</summary>
        IntegrationKit
    }

    /// <summary>
    /// An EvveVex product in EstateMachine.Products: its kind, product type key and installed parts
    /// (the names in <see cref="Parts"/>).
    /// </summary>
    public class EstateEvveVexProduct : EstateProduct
    {
        public const string Server = "Server";
        public const string Console = "Console";
        public const string Cmdlets = "Cmdlets";
        public const string Mpio = "Mpio";
        public const string Vss = "Vss";

        public EvveVexProductKind Kind { get; set; }

        /// <summary>The product type key of the server software (Standard, VSAN, ParallelSql...).</summary>
        public string ProductType { get; set; }

        /// <summary>The parts installed: Server, Console, Cmdlets; Mpio, Vss.</summary>
        public HashSet<string> Parts { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The machine's product of that kind, or null.</summary>
        public static EstateEvveVexProduct Find(EstateMachine machine, EvveVexProductKind kind)
        {
            lock (machine.Sync)
            {
                return machine.Products.OfType<EstateEvveVexProduct>().FirstOrDefault(p => p.Kind == kind);
            }
        }
    }

    /// <summary>
    /// Puts a product read from its installer into a machine's products.
    /// </summary>
    public static class ProductInstall
    {
        /// <summary>
        /// Puts <paramref name="product"/> in place of the installed product that
        /// <paramref name="upgrades"/> finds, keeping its install folder and parts, and its product
        /// code when of the same version; a newer one installed throws InvalidOperationException.
        /// Call under the machine's lock.
        /// </summary>
        public static void Replace(EstateMachine machine, EstateProduct product, Func<EstateProduct, bool> upgrades)
        {
            var installed = machine.Products.Where(upgrades).OrderByDescending(p => p.Version).FirstOrDefault();
            if (installed != null)
            {
                if (installed.Version > product.Version)
                    throw new InvalidOperationException($"A newer version of {installed.Name} ({installed.Version}) is installed on {machine.Name}.");
                if (installed.Version == product.Version)
                    product.ProductCode = installed.ProductCode;
                product.InstallLocation = installed.InstallLocation ?? product.InstallLocation;
                if (installed is EstateEvveVexProduct old && product is EstateEvveVexProduct kit)
                    kit.Parts.UnionWith(old.Parts);
                machine.Products.Remove(installed);
            }
            machine.Products.Add(product);
        }
    }
}
