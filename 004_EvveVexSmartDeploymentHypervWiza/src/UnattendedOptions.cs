/*
 * Declares the option sets for the unattended verbs. Deploy and addnode inherit the template file,
 * Windows type and version options and add a credential pair, two required passwords and an
 * nslookup warning switch. Update stands alone: it addresses an existing server and sets two wait
 * delays. Download only chooses which Windows builds to fetch and how often to retry.
 */
using System.Collections.Generic;
using CommandLine;
using EvveVex.SmartDeployment.HypervWizard.Model;

namespace EvveVex.SmartDeployment.HypervWizard
{
    public abstract class UnattendedBaseOptions : LoadTemplateOptionsBase
    {
        /// <summary>
        /// Separator ' ' with Min and Max of 2 means the option takes exactly two values, for
        /// example "-c admin secret" gives username then password; one or three values fail
        /// parsing.
        /// </summary>
        [Option('c', "credential", Separator = ' ', Min = 2, Max = 2,
            Required = false,
            HelpText = "Username and password.")]
        public IEnumerable<string> Credential { get; set; }

        [Option('p', "dcsadminpassword",
            Required = true,
            HelpText = "DcsAdmin password.")]
        public string DcsAdminPassword { get; set; }

        [Option('d', "administratorpassword",
            Required = true,
            HelpText = "Administrator password.")]
        public string AdministratorPassword { get; set; }

        /// <summary>
        /// Defaults to false, so the nslookup warning is produced unless -s is given.
        /// </summary>
        [Option('s', "nssuppress",
            Required = false,
            HelpText = "Do not produce a warning if the virtual machine name check with nslookup returns the positive result.",
            Default = false)]
        public bool NsLookupSuppress { get; set; }
        
    }

    [Verb("deploy", HelpText = "New deployment.")]
    public class UnattendedDeployOptions : UnattendedBaseOptions
    {
    }

    [Verb("addnode", HelpText = "Add nodes to an existing deployment.")]
    public class UnattendedAddNodeOptions : UnattendedBaseOptions
    {
    }

    /// <summary>
    /// Does not inherit the template options, so no configuration file is needed for this verb.
    /// </summary>
    [Verb("update", HelpText = "Update an existing deployment.")]
    public class UnattendedUpdateOptions
    {
        [Option('a', "address",
            Required = true,
            HelpText = "EvveVex server name or IP address.")]
        public string Address { get; set; }

        [Option('c', "credential", Separator = ' ', Min = 2, Max = 2,
            Required = false,
            HelpText = "EvveVex server username and password.")]
        public IEnumerable<string> Credential { get; set; }

        [Option('p', "dcsadminpassword",
            Required = true,
            HelpText = "DcsAdmin password.")]
        public string DcsAdminPassword { get; set; }

        /// <summary>
        /// Unsigned seconds, so negative values cannot be parsed; the default of 300 waits five
        /// minutes.
        /// </summary>
        [Option('h', "waithostsdelay",
            Required = false,
            HelpText = "Time in seconds to wait until hosts' recovery.",
            Default = 300u)]
        public uint WaitHostsDelay { get; set; }

        [Option('v', "waitvirtualdisksdelay",
            Required = false,
            HelpText = "Time in seconds to wait until mirrored virtual disks become healthy.",
            Default = 300u)]
        public uint WaitVirtualDisksDelay { get; set; }
    }

    [Verb("download", HelpText = "Download installation files.")]
    public class UnattendedDownloadOptions
    {
        /// <summary>
        /// Uses the WinType enum rather than OperatingSystemType, which lets this verb accept All
        /// as its help text lists.
        /// </summary>
        [Option('t', "wintype", Required = false,
            HelpText = "Windows type of the operating system. Supported values: DesktopExperience|Core|All.",
            Default = WinType.DesktopExperience)]
        public WinType WinType { get; set; }

        [Option('w', "winver", Required = false,
            HelpText = "Download ISO images with the specified Windows version. Supported values: Server2016|Server2019|Server2022|Server2025|All. Note: EvveVex does not offer Windows Server 2016 Core ISO.",
            Default = WinVersion.Server2025)]
        public WinVersion WindowsVersion { get; set; }

        /// <summary>
        /// Per its help text, 0 means a single attempt and -1 means retrying until a download
        /// succeeds; the default of 5 allows five retries after the first failure.
        /// </summary>
        [Option('r', "retrycount",  Default = 5, Required = false,
            HelpText = "Number of retries in case of initial download failure. Set this number to 0 to do no retries, -1 to retry infinitely until success.")]
        public int RetryCount { get; set; }
    }
}
