/*
 * Helps with server software installs. GetVersion collects the product build from one or more
 * servers through CollectDataPrerequisite and requires all of them to agree. IsNullPortAvailable
 * compares that build against a minimum. The Find methods look for installers and documents
 * through FileHelper across a fixed list of subfolders. The Version extensions turn a build number
 * into a display name and decide whether an upgrade is allowed. The PSP number (Build / 100)
 * selects the oldest build that may be upgraded from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using EvveVex.SmartDeployment.Actions;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Engine.Common;

namespace EvveVex.SmartDeployment.Templates.Helpers
{
    public static class SSVHelper
    {
        public static readonly Version Version = new Version(9, 0);
        public static readonly Version Build = new Version("14.0.301.4388");

        /// <summary>
        /// IsNullPortAvailable requires the shared server build to be at least this version.
        /// </summary>
        public static readonly Version MinNullPortVersion = new Version(15, 0, 200, 0);

        /// <summary>
        /// This holds the cached result of DefaultPath. FindFile returns an empty string rather
        /// than null, so a failed search is cached too and is not retried.
        /// </summary>
        private static string _installer;

        public const string RegistryKeyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\EvveVex";

        public static Version GetVersion(string server = null, NetworkCredential credential = null)
        {
            CollectDataPrerequisite collectData = new CollectDataPrerequisite { ComputerName = server, Credential = credential };
            CollectDataResult result = collectData.Execute();

            List<Version> versions = new List<Version>();
            foreach (ServerData data in result.Servers)
            {
                // A build string that does not parse stops the whole call with an error that names
                // the host.
                if (!Version.TryParse(data.ProductBuild, out Version serverBuild))
                {
                    throw new Exception(string.Format(Resources.ServerVersionUnknownMessage, data.HostName));
                }
                versions.Add(serverBuild);
            }

            // Every server must report the same build. Any mismatch throws instead of choosing
            // one.
            if (versions.Any(v => !v.Equals(versions.First())))
            {
                throw new Exception(Resources.SameBuildFailedMessage);
            }

            // If no servers are returned, the list is empty and this indexing throws
            // ArgumentOutOfRangeException.
            return versions[0];
        }

        public static bool IsNullPortAvailable(string server = null, NetworkCredential credential = null)
        {
            return GetVersion(server, credential) >= MinNullPortVersion;
        }

        public static string DefaultPath
        {
            // The search runs only on first access. Later reads return the same value even if
            // files change.
            get { return _installer ?? (_installer = FindInstaller()); }
        }

        public static string FindInstaller()
        {
            return FindFile(new []{"EvveVexServer*.exe", "SANsymphony*.exe", "HyperconvergedVirtualSAN*.exe"});
        }

        public static string FindReleaseNotes()
        {
            return FindFile(new[] { "RelInstNotesSSV*.pdf", "SANsymphony*ReleaseNotes*.pdf" });
        }

        public static string FindInstallationGuide()
        {
            return FindFile(new[] { "SANsymphony*_Installation_and_Getting_Started_Guide.pdf", "SANsymphony*GettingStartedGuide.pdf" });
        }

        public static string GetVersionDisplayName(this Version build)
        {
            if (build == null)
            {
                throw new ArgumentNullException("build");
            }
            
            // The display major version is the build's major minus 5. The PSP is Build / 100 and
            // the update is Build % 100. For example, 14.0.301.4388 gives "9.0 PSP 3, Update 1",
            // which matches the Version field 9.0.
            string result = string.Format("{0}.0", build.Major - 5);

            int psp = build.Build / 100;
            if (psp != 0)
            {
                result = string.Format("{0} PSP {1}", result, psp);
            }

            int update = build.Build % 100;
            if (update != 0)
            {
                result = string.Format("{0}, Update {1}", result, update);
            }

            return result;
        }

        public static bool IsUpgradeAllowed(this Version targetBuild, Version fromBuild)
        {
            bool isUpgradeAllowed = true;

            // toBuild is the PSP number of the target. Targets below PSP 13 allow any source
            // build.
            var toBuild = targetBuild.Build / 100;


            if (toBuild >= 13)
            {
                Version minimumSupportedVersion = GetMinimumSupportedVersion(targetBuild);
                // The comparison uses the full Version, so a source of 15.0.1200.x passes a
                // minimum of 15.0.1200, whose revision is unset.
                if (fromBuild < minimumSupportedVersion)
                {
                    isUpgradeAllowed = false;
                }
            }

            Log.Write(string.Format("Trying to Upgrade from {0} and target is {1} and returned result is {2}", GetVersionDisplayName(fromBuild), GetVersionDisplayName(targetBuild), isUpgradeAllowed));
            return isUpgradeAllowed;
        }

        public static Version GetMinimumSupportedVersion(this Version targetBuild)
        {
            var toBuild = targetBuild.Build / 100;
            int previousMinorUpdate = 0;

            // The oldest allowed source build depends on the target's PSP. PSP 17 gives build
            // 1503. PSP 15 and 16 give 1200. PSP 13 gives 1001. Below 13 gives 700. PSP 14 and 18
            // or higher give (PSP - 2) * 100, so PSP 18 gives 1600.
            if (toBuild == 17)
            {
                previousMinorUpdate = 1503;
            }
            else if (toBuild == 15 || toBuild == 16)
            {
                previousMinorUpdate = 1200;
            }
            else if (toBuild == 13)
            {
                previousMinorUpdate = 1001;
            }
            else if (toBuild < 13)
            {
                previousMinorUpdate = 700;
            }
            else
            {
                previousMinorUpdate = (toBuild - 2) * 100;
            }

            // The major and minor numbers are copied from the target, so the minimum always has
            // the same major version as the target.
            return new Version(targetBuild.Major, targetBuild.Minor, previousMinorUpdate);
        }

        private static string FindFile(string[] searchPatterns)
        {
            // The empty string searches the root itself first. The named subfolders are tried
            // after it, in this order.
            return FileHelper.FindFile(new[] { String.Empty, "HyperConvergedVirtualSAN", "SANsymphony", "SANsymphonyV", "SANsymphony-V" },
                searchPatterns);
        }
    }
}
