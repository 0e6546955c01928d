/*
 * Formats a FullVersion as display text. It takes the product name from WindowsVersions and falls
 * back to the raw version number when there is no match. For example, server 6.1.7601 with SP 1
 * gives "Windows Server 2008 R2, <Edition> Edition, Service Pack 1".
 */
using System;
using EvveVex.SmartDeployment.Actions;

namespace EvveVex.SmartDeployment.Templates.Helpers
{
    internal static class Extension
    {
        public static String GetString(this FullVersion version)
        {
            String productName;
            if (!WindowsVersions.TryGetValue(version.Version, version.IsServer, out productName))
            {
                productName = version.Version.ToString();
            }
            String result = String.Format("{0}, {1} Edition", productName, version.Edition);
            if (version.SP > 0)
            {
                result += String.Format(", Service Pack {0}", version.SP);
            }
            return result;
        }
    }
}
