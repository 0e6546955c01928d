/*
 * Maps Windows kernel versions (major.minor.build) to product names, with one table for server
 * editions and one for client editions. TryGetValue chooses the table based on isServer.
 * Extension.GetString uses it and falls back to the raw number when there is no match. Version
 * equality compares all four parts, and these keys leave the revision unset. A four-part value
 * such as 10.0.14393.0 therefore does not match 10.0.14393.
 */
using System;
using System.Collections.Generic;

namespace EvveVex.SmartDeployment.Templates.Helpers
{
    public static class WindowsVersions
    {
        public static readonly Version V2008 = new Version(6, 0, 6002);
        public static readonly Version V2008R2 = new Version(6, 1, 7601);
        public static readonly Version V2012 = new Version(6, 2, 9200);
        public static readonly Version V2012R2 = new Version(6, 3, 9600);
        public static readonly Version V2016 = new Version(10, 0, 14393);

        private static Dictionary<Version, String> _serverVersions =
            new Dictionary<Version, String>
            {
                { V2008, "Windows Server 2008"},
                { V2008R2, "Windows Server 2008 R2"},
                { V2012, "Windows Server 2012"},
                { V2012R2, "Windows Server 2012 R2"},
                { V2016, "Windows Server 2016"},
            };

        /// <summary>
        /// Client builds share their kernel versions with the server builds. There is no client
        /// entry for V2008, so such a client falls back to the numeric string.
        /// </summary>
        private static Dictionary<Version, String> _nonServerVersions =
            new Dictionary<Version, String>
            {
                { V2008R2, "Windows 7"},
                { V2012, "Windows 8"},
                { V2012R2, "Windows 8.1"},
                { V2016, "Windows 10"},
            };

        public static Boolean TryGetValue(Version key, Boolean isServer, out String value)
        {
            if (isServer)
            {
                return _serverVersions.TryGetValue(key, out value);
            }
            else
            {
                return _nonServerVersions.TryGetValue(key, out value);
            }
        }
    }
}
