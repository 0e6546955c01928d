/*
 * Holds the fixed values used to recognise the provider MSI package: its upgrade code, and the
 * folder names and file pattern searched for the installer.
 */
using System;

namespace EvveVex.SmartDeployment.Templates.SMP
{
    public class SmpProviderInfo
    {
        private static readonly Guid UpgradeCode = new Guid("88C86F51-40A4-4645-ABBF-BC17C288CE49");

        public static Guid MsiPackageUpgradeCode
        {
            get { return UpgradeCode; }
        }

        /// <summary>
        /// Returns a fresh array on every call.
        /// </summary>
        public static string[] MsiPackageFolderName
        {
            get { return new[] { "", "Storage Management Provider", "StorageManagementProvider" }; }
        }

        public static string[] MsiPackageSearchPattern
        {
            get { return new[] { "*EvveVex*Storage*Management*Provider*.msi" }; }
        }
    }
}
