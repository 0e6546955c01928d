/*
 * Turns product type codes into display names, ignoring case. Both parallel codes share one name.
 */
using System;

namespace EvveVex.SmartDeployment.Templates.Helpers
{
    public static class ProductTypes
    {
        public const string SANsymphony = "Standard";
        public const string VirtualSAN = "VSAN";
        public const string MaxParallelR1 = "Parallel";
        public const string MaxParallel = "ParallelSql";

        public static string GetProductName(string productType)
        {
            if (SANsymphony.Equals(productType, StringComparison.OrdinalIgnoreCase))
            {
                return Resources.SANsymphonyProductName; 
            }
            // "Parallel" and "ParallelSql" map to the same display name.
            if (MaxParallelR1.Equals(productType, StringComparison.OrdinalIgnoreCase) || 
                MaxParallel.Equals(productType, StringComparison.OrdinalIgnoreCase))
            {
                return Resources.MaxParallelProductName;
            }

            // Any other value, including "VSAN" and null, is returned unchanged, because Equals
            // with a null argument is false.
            return productType;
        }
    }
}
