/*
 * Turns command-line arguments into a run mode and a parameter object, both held by one shared
 * Wizard instance. ParseArgumets hands the arguments to a case-insensitive CommandLine parser with
 * five verbs. The callback of the verb that matched sets WizardType and fills CommandParameters,
 * reading the XML template for the template-based verbs. The deploy and add-node verbs share
 * SetParsedUnattendedDeployAdd, which also checks the template's scenario. Parse errors and wrong
 * templates raise ArgumentException, while help or version requests leave WizardType at None, so
 * the help text is logged and the process exits.
 */
using System;
using System.Net;
using CommandLine;
using CommandLine.Text;
using EvveVex.Integrations.Common.Core;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.HypervWizard;
using EvveVex.SmartDeployment.Telemetry.Common.Clients;
using EvveVex.SmartDeployment.Templates;
using EvveVex.SmartDeployment.Templates.GuestOs;
using EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate;
using Parser = CommandLine.Parser;

namespace EvveVex.SmartDeployment.HypervWizard.Model
{
    /// <summary>
    /// Desktop is a second name for DesktopExperience, so both have the value 0 and compare equal.
    /// </summary>
    public enum WinType
    {
        DesktopExperience,
        Core,
        All,
        Desktop = DesktopExperience,
    };

    /// <summary>
    /// None is an alias of Server2016, since both are 0, so a None value compares equal to
    /// Server2016.
    /// </summary>
    public enum WinVersion
    {
        Server2016,
        Server2019,
        Server2022,
        Server2025,
        All,
        None = Server2016,
    }

    public class Wizard
    {
        /// <summary>
        /// Double-checked lock: the outer test skips locking once the instance exists, and the
        /// inner test stops a thread that waited on the lock from creating a second instance.
        /// </summary>
        public static Wizard GetInstance()
        {
            if (_wizard == null)
            {
                lock (LockThis)
                {
                    if (_wizard == null)
                    {
                        _wizard = new Wizard();
                    }
                }
            }

            return _wizard;
        }

        /// <summary>
        /// Stays None until a verb callback in ParseArgumets sets it, and ParseArgumets reads a
        /// remaining None as the sign that only help or version was asked for.
        /// </summary>
        public WizardType WizardType { get; set; } = WizardType.None;

        private Wizard()
        {
        }

        /// <summary>
        /// Filled by the verb callbacks and not assigned for a run with no arguments; its concrete
        /// type (UnattendedDownload, UnattendedUpdate or UnattendedDeployAdd) matches the
        /// WizardType that was set.
        /// </summary>
        public UnattendedBase CommandParameters { get; set; }

        /// <summary>
        /// Returns true when the interactive UI opens: the bare wizard, or one with a template
        /// preloaded; false for every unattended verb. Template or scenario problems surface
        /// as ArgumentException.
        /// </summary>
        public bool ParseArgumets(string[] args)
        {
            // With no arguments the parser is skipped entirely and CommandParameters is left as it
            // was.
            if ((args == null) || (args.Length == 0))
            {
                WizardType = WizardType.DefaultUI;

                return true;
            }

            // Verb names, option names and enum values match regardless of case, so for example a
            // value of "core" binds to WinType.Core.
            var parser = new Parser(config =>
            {
                config.CaseSensitive = false;
                config.CaseInsensitiveEnumValues = true;
            });

            // Both flags are set inside the callbacks below and read once parsing has finished.
            var isInteractiveMode = false;
            var parserError = false;
            // Only the callback for the verb that was actually parsed runs; WithNotParsed runs
            // instead when parsing fails or help or version is requested.
            var parserResult = parser.ParseArguments<LoadTemplateOptions, UnattendedDeployOptions, UnattendedAddNodeOptions, UnattendedUpdateOptions, UnattendedDownloadOptions>(args)
                                     .WithParsed<UnattendedDownloadOptions>(opts =>
                                     {
                                         WizardType = WizardType.UnattendedDownload;

                                         // A download run takes no template and no credentials,
                                         // only the OS type, the version and a retry count.
                                         CommandParameters = new UnattendedDownload
                                                             {
                                                                 WindowsType = opts.WinType
                                                           ,     WindowsVersion = opts.WindowsVersion
                                                                    ,RetryCount = opts.RetryCount
                                                             };
                                     })
                                     .WithParsed<UnattendedUpdateOptions>(opts =>
                                     {
                                         WizardType = WizardType.UnattendedUpdate;

                                         // The as-cast yields null when Credential is not a string
                                         // array; null or an empty array gives no credential,
                                         // otherwise element 0 is the user name and element 1 the
                                         // password.
                                         var credArr = opts.Credential as string[];
                                         CommandParameters = new UnattendedUpdate
                                                             {
                                                                 HostName = opts.Address
                                                           ,     Credential = (credArr == null) || (credArr.Length == 0) ? null : new NetworkCredential(credArr[0] , credArr[1])
                                                           ,     DcsAdminPassword = opts.DcsAdminPassword.ToSecureString()
                                                           ,     WaitHostsDelay = opts.WaitHostsDelay
                                                           ,     WaitVirtualDisksDelay = opts.WaitVirtualDisksDelay
                                                             };
                                     })
                                     .WithParsed<LoadTemplateOptions>(opts =>
                                     {
                                         WizardType = WizardType.LoadTemplate;

                                         // Only the cluster layout comes from the template here;
                                         // this verb reads no credentials or passwords.
                                         var template = XmlTemplateReader<HypervXmlConfigurationTemplate>.DeserializeXmlTemplate(opts.TemplateFile);

                                         // This verb accepts either a DeployCluster or an AddNode
                                         // template, whereas the unattended verbs each require one
                                         // exact scenario.
                                         if ((template.Scenario != HypervGuestOsConfigurationScenario.DeployCluster) &&
                                             (template.Scenario != HypervGuestOsConfigurationScenario.AddNode))
                                         {
                                             throw new ArgumentException("Wrong Scenario in configuration XML file.");
                                         }

                                         CommandParameters = new UnattendedDeployAdd
                                                             {
                                                                 ClusterAddress         = template.ClusterAddress
                                                           ,     Scenario               = template.Scenario
                                                           ,     DataSourceType         = template.DataSourceType
                                                           ,     Hypervisors            = template.Hypervisors
                                                           ,     InitialConnectionHost  = template.InitialConnectionHost
                                                           ,     WinType                = opts.WinType
                                                           ,     WindowsVersion         = opts.WindowsVersion
                                                           ,     XmlConfigurationPath   = opts.TemplateFile
                                                             };

                                         // No other callback sets this flag, so every other verb
                                         // makes ParseArgumets return false.
                                         isInteractiveMode = true;
                                     })
                                     .WithParsed<UnattendedDeployOptions>(opts => { SetParsedUnattendedDeployAdd(opts, HypervGuestOsConfigurationScenario.DeployCluster); })
                                     .WithParsed<UnattendedAddNodeOptions>(opts => { SetParsedUnattendedDeployAdd(opts, HypervGuestOsConfigurationScenario.AddNode); })
                                     .WithNotParsed(errs =>
                                     {
                                         // Help and version requests are not errors: parserError
                                         // stays false and WizardType stays None, and the check
                                         // below turns that into logging the help and exiting.
                                         if (!errs.IsHelp() && !errs.IsVersion())
                                         {
                                             parserError = true;
                                         }
                                     });

            if (parserError)
            {
                // The message embeds the auto-built usage text, wrapped at 80 columns, after two
                // line breaks.
                throw new ArgumentException( $"Failed to parse commandline.{Environment.NewLine}{Environment.NewLine}{HelpText.AutoBuild(parserResult, 80)}");
            }

            if (WizardType == WizardType.None)
            {
                Log.Write($"{Environment.NewLine}{Environment.NewLine}{HelpText.AutoBuild(parserResult, 80)}");
                // The process ends with exit code -1 right after the help is logged, so the caller
                // never continues on a help or version request.
                Environment.Exit(-1);
            }

            return isInteractiveMode;
        }

        /// <summary>
        /// Shared by the deploy and add-node verbs; scenario is the one that verb requires, and the
        /// template file must declare the same one.
        /// </summary>
        private void SetParsedUnattendedDeployAdd( UnattendedBaseOptions                        opts 
                                                  ,HypervGuestOsConfigurationScenario scenario)
        {
            WizardType = WizardType.UnattendedDeployAdd;

            var template = XmlTemplateReader<HypervXmlConfigurationTemplate>.DeserializeXmlTemplate(opts.TemplateFile);

            // For example, the deploy verb given a template whose Scenario is AddNode throws here,
            // after WizardType is set but before CommandParameters is assigned.
            if (template.Scenario != scenario)
            {
                throw new ArgumentException("Wrong Scenario in configuration XML file.");
            }

            // An AddNode template must name an InitialConnectionHost; a null, empty or whitespace
            // value is rejected.
            if ( (scenario == HypervGuestOsConfigurationScenario.AddNode) &&  string.IsNullOrWhiteSpace(template.InitialConnectionHost))
            {
                throw new ArgumentException("Wrong InitialConnectionHost in configuration XML file.");
            }

            var credArr = opts.Credential as string[];
            // Unlike the LoadTemplate path, this object also carries the credential, both
            // passwords and the NsLookupSuppress option.
            CommandParameters = new UnattendedDeployAdd
                                {
                                    Credential             = (credArr == null) || (credArr.Length == 0) ? null : new NetworkCredential(credArr[0] , credArr[1])
                              ,     DcsAdminPassword       = opts.DcsAdminPassword.ToSecureString()
                              ,     AdministratorPassword  = opts.AdministratorPassword.ToSecureString()
                              ,     ClusterAddress         = template.ClusterAddress
                              ,     NsLookupSuppress       = opts.NsLookupSuppress
                              ,     Scenario               = template.Scenario
                              ,     DataSourceType         = template.DataSourceType
                              ,     Hypervisors            = template.Hypervisors
                              ,     InitialConnectionHost  = template.InitialConnectionHost
                              ,     WinType                = opts.WinType
                              ,     WindowsVersion         = opts.WindowsVersion
                              ,     XmlConfigurationPath   = opts.TemplateFile
                                };

            // This overwrites a shared static setting; only the deploy and add-node verbs change
            // it, and download and update runs leave it as it was.
            Constants.UI_COMPONENT_NAME = "UNATTENDED";
        }

        /// <summary>
        /// Guards the first creation of _wizard in GetInstance.
        /// </summary>
        private static readonly object LockThis = new object();

        private static Wizard _wizard;
    }
}
