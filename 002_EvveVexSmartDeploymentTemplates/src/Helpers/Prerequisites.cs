/*
 * Holds the .NET Framework release numbers named for each framework version, aliases that point to
 * the ones the products need, and a map from those release numbers back to version numbers.
 */
using System;
using System.Collections.Generic;
using EvveVex.SmartDeployment.Engine.Model;

namespace EvveVex.SmartDeployment.Templates.Helpers
{
    public static class Prerequisites
    {
        public static readonly Int32 NetFx45Release = 378389;
        public static readonly Int32 NetFx451Release = 378675;
        public static readonly Int32 NetFx452Release = 379893;
        public static readonly Int32 NetFx46Release = 393295;
        public static readonly Int32 NetFx461Release = 394254;
        public static readonly Int32 NetFx462Release = 394802;
        public static readonly Int32 NetFx47Release = 460798;
        public static readonly Int32 NetFx471Release = 461308;
        public static readonly Int32 NetFx472Release = 461808;
        /// <summary>
        /// These aliases let callers check a product's requirement without naming a framework
        /// version. Ssv and Vvol point to 4.7.2, and Wik points to 4.6.1.
        /// </summary>
        public static readonly Int32 SsvNetFxRelease = NetFx472Release;
        public static readonly Int32 WikNetFxRelease = NetFx461Release;
        public static readonly Int32 VvolNetFxRelease = NetFx472Release;

        /// <summary>
        /// Lookups need an exact key. A release number that falls between two entries, or comes
        /// after 4.7.2, is not found.
        /// </summary>
        public static readonly Dictionary<int, Version> NetFxReleaseVersions
            = new Dictionary<Int32, Version>
            {
                {NetFx45Release,new Version(4,5)},
                {NetFx451Release,new Version(4,5,1)},
                {NetFx452Release,new Version(4,5,2)},
                {NetFx46Release,new Version(4,6)},
                {NetFx461Release,new Version(4,6,1)},
                {NetFx462Release,new Version(4,6,2)},
                {NetFx47Release,new Version(4,7)},
                {NetFx471Release,new Version(4,7,1)},
                {NetFx472Release,new Version(4,7,2)},
            };
    }
}
