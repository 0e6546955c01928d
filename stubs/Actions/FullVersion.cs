// Stand-in: the actions library's Windows version as the system checks report and require it.
using System;

namespace EvveVex.SmartDeployment.Actions
{
    /// <summary>
    /// A Windows edition, valued as Win32_OperatingSystem.OperatingSystemSKU.
    /// </summary>
    public enum Edition
    {
        StandardEdition = 7,
        DataCenter = 8,
        EnterpriseEdition = 10,
        MicrosoftHpcServer2008R2 = 18
    }

    /// <summary>
    /// A Windows version: the version number, edition, server or client, and service pack.
    /// A required version matches an actual one of the same major and minor version.
    /// </summary>
    public class FullVersion
    {
        public Version Version { get; set; }

        public Edition Edition { get; set; }

        public bool IsServer { get; set; }

        /// <summary>The service pack number, 0 for none.</summary>
        public int SP { get; set; }
    }

    /// <summary>
    /// Well-known role ids of an EvveVex server group.
    /// </summary>
    public static class DcsUserRoleInfo
    {
        /// <summary>The id of the built-in role that may do everything (Owners).</summary>
        public const string OwnersRoleId = "Owners";
    }
}
