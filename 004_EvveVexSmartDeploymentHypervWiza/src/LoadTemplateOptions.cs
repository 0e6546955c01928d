/*
 * Declares the command-line options for the loadtemplate verb, which the CommandLine library fills
 * in. The abstract base holds the three template options, so other verb classes can inherit them:
 * a required XML file path, and a Windows type and version that default to DesktopExperience and
 * Server2025 when omitted.
 */
using CommandLine;
using EvveVex.SmartDeployment.Actions.GuestOs;

namespace EvveVex.SmartDeployment.HypervWizard
{
    public abstract class LoadTemplateOptionsBase
    {
        [Option('f', "file",
            Required = true,
            HelpText = "Configuration XML file path.")]
        public string TemplateFile { get; set; }

        [Option('t', "wintype",
            Required = false,
            HelpText = "Windows type of the operating system. Supported values: DesktopExperience|Core.",
            Default = OperatingSystemType.DesktopExperience)]
        public OperatingSystemType WinType { get; set; }

        [Option('w', "winver",
            Required = false,
            HelpText = "Windows version of the ISO image to be used. Supported values: Server2016|Server2019|Server2022|Server2025. Note: EvveVex does not offer Windows Server 2016 Core ISO.",
            Default = KnownWindowsVersion.Server2025)]
        public KnownWindowsVersion WindowsVersion { get; set; }
    }

    /// <summary>
    /// Adds no members; the verb name alone tells the parser to build this type, with the inherited
    /// options.
    /// </summary>
    [Verb("loadtemplate", HelpText = "Load configuration XML file.")]
    public class LoadTemplateOptions : LoadTemplateOptionsBase
    {
    }
}
