/*
 * Starts the wizard process. OnStartup records a telemetry event carrying the entry assembly's
 * version. Application_Startup points DownloadManager at the configured base URL, moves the
 * working directory to the executable's folder, parses the command line to choose interactive or
 * unattended mode, and then creates the WizardController singleton. Any exception during that
 * sequence is logged, shown in a message box only for the UI wizard types, and ends the process
 * with exit code -1.
 */
using EvveVex.Integrations.Common.Core;
using EvveVex.SmartDeployment.Extensions.Downloader;
using EvveVex.SmartDeployment.HypervWizard.Model;
using EvveVex.SmartDeployment.Engine.Common;
using System;
using System.IO;
using System.Reflection;
using System.Windows;

namespace EvveVex.SmartDeployment.HypervWizard
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Starts as true so code that reads it before argument parsing treats the run as
        /// interactive; only Application_Startup changes it, from the result of ParseArgumets.
        /// </summary>
        public static bool IsHumanInteractiveMode { get; private set; } = true;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Telemetry.Common.Clients.Tools.WriteTelemetryLog("Application started", new Telemetry.Common.TmyEventParam() { Name = "Version", Value = Assembly.GetEntryAssembly().GetName().Version.ToString() });
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            DownloadManager.AzureBaseUrl = EvveVex.SmartDeployment.HypervWizard.Properties.Settings.Default.AzureBaseUrl;

            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // Relative paths then resolve against the executable's folder instead of the
                // folder the process was launched from.
                Directory.SetCurrentDirectory(Path.GetDirectoryName(assembly.Location));
                Log.Write(string.Format("Application started, version {0}", assembly.GetName().Version));
                IsHumanInteractiveMode = Wizard.GetInstance().ParseArgumets(e.Args);
                // In interactive mode, log output stops going to the console and the console is
                // released, leaving only the windows.
                if(IsHumanInteractiveMode)
                {
                    Log.UseConsole = false;
                    SystemCore.FreeConsole();
                }
                WizardController.GetInstance();
            }
            catch (Exception ex)
            {
                // Trailing periods are trimmed and one is appended, so both "Access denied" and
                // "Access denied." become "Access denied." inside the resource text.
                var message = string.Format(EvveVex.SmartDeployment.HypervWizard.Properties.Resources.AppControllerInitializationFailed, ex.Message.TrimEnd('.') + ".");
                Log.Write(message);
                // Unattended wizard types get no dialog, so a run without a user never waits on a
                // message box; the failure is only logged.
                if(Wizard.GetInstance().WizardType == WizardType.DefaultUI || Wizard.GetInstance().WizardType == WizardType.LoadTemplate)
                {
                    MessageBox.Show(message, EvveVex.SmartDeployment.HypervWizard.Properties.Resources.MainDisplayName, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                Environment.Exit(-1);
            }
        }
    }
}
