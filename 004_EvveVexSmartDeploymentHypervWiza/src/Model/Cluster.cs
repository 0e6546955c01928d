/*
 * Drives one guest OS wizard session through a single shared Cluster instance. Initialize picks a
 * template for the current Scenario and creates the matching template controller. One of the
 * ConnectAndQueryData overloads then stores connection data and queries the hosts,
 * LoadXmlConfiguration can optionally fill the configuration from a file, and Deploy builds and
 * runs the workflow. Initialize must run first, because TemplateCtrl, TemplateProgress and
 * Configuration all depend on the controller it creates. Engine and template progress events are
 * passed on as status strings through ProgressChanged, and each faulted step result becomes an
 * exception whose message lists the failed actions.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Threading.Tasks;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Engine.Model.Depot;
using EvveVex.SmartDeployment.Extensions.Controllers;
using EvveVex.SmartDeployment.Extensions.Selection;
using EvveVex.SmartDeployment.Templates;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Actions.GuestOs;
using EvveVex.SmartDeployment.Templates.GuestOs;
using EvveVex.SmartDeployment.Telemetry.Common.Clients;
using EvveVex.SmartDeployment.Telemetry.Common;

namespace EvveVex.SmartDeployment.HypervWizard.Model
{
    public class Cluster
    {
        //private fields
        private static readonly object LockThis = new object();
        /// <summary>
        /// Shared instance created by GetInstance; every caller, including Deploy itself through
        /// GetInstance, works on this one object.
        /// </summary>
        private static Cluster _cluster;
        /// <summary>
        /// Set only after a query succeeds; it stays null until then and keeps its old text if a
        /// later query throws.
        /// </summary>
        private string _loggedInInfo;
        private DeploymentStateEnum _deploymentState;

        /// <summary>
        /// Created by Initialize for the deployment and scalability scenarios only; for the update
        /// scenario it stays null, so the getters below throw.
        /// </summary>
        private IHypervGuestOsTemplateController _templateCtrl;
        private TemplateProgressController2 _templateProgress;
        /// <summary>
        /// Filled from Configuration.Hypervisors after each successful query; null when the
        /// configuration holds no hypervisors.
        /// </summary>
        private HypervHostConfiguration[] _availableHosts;
        /// <summary>
        /// Engine action name around which the telemetry log is exported to a temporary file and
        /// that file is later deleted.
        /// </summary>
        private const string TmyLogName = "WriteTmyLog";

        //singleton pattern
        public static Cluster GetInstance()
        {
            // The first call creates the instance under the lock; later calls return the same
            // object.
            if (_cluster == null)
            {
                lock (LockThis)
                {
                    _cluster = new Cluster();
                }
            }
            return _cluster;
        }

        //public
        public event ClusterProgressChangedEventHandler ProgressChanged;
        public event DeploymentStateChangedEventHandler DeploymentStateChanged;
        public event NslookupFailureHandler NslookupFailure;

        public HypervGuestOsConfigurationScenario Scenario { get; set; }
        public OperatingSystemType WinType { get; set; }
        public KnownWindowsVersion WindowsVersion { get; set; }
        
        public IHypervGuestOsTemplateController TemplateCtrl
        {
            get
            {
                // Throws until Initialize has created a controller, which never happens for the
                // update scenario.
                if (_templateCtrl == null)
                {
                    throw new NullReferenceException();
                }

                return _templateCtrl;
            }
        }

        public IHypervGuestOsConfiguration Configuration
        {
            get
            {
                // Casts the controller to the type Initialize created for the current Scenario, so
                // changing Scenario after Initialize makes the cast throw InvalidCastException;
                // the update scenario has no configuration and throws ArgumentException.
                switch (Scenario)
                {
                    case HypervGuestOsConfigurationScenario.DeploymentScenario:
                        return ((HypervGuestOsDeploymentTemplateController)_templateCtrl).Configuration;
                    case HypervGuestOsConfigurationScenario.ScalabilityScenario:
                        return ((HypervGuestOsScalabilityTemplateController)_templateCtrl).Configuration;
                    default:
                        throw new ArgumentException();
                }
            }
        }

        /// <summary>
        /// Returns Clone of the live configuration, following the same scenario rules as
        /// Configuration.
        /// </summary>
        public ConfigurationBase CloneConfiguration()
        {
            switch (Scenario)
            {
                case HypervGuestOsConfigurationScenario.DeploymentScenario:
                    return ((HypervGuestOsDeploymentTemplateController)_templateCtrl).Configuration.Clone();
                case HypervGuestOsConfigurationScenario.ScalabilityScenario:
                    return ((HypervGuestOsScalabilityTemplateController)_templateCtrl).Configuration.Clone();
                default:
                    throw new ArgumentException();
            }
        }

        public TemplateProgressController2 TemplateProgress
        {
            get
            {
                if (_templateProgress == null)
                {
                    throw new NullReferenceException();
                }

                return _templateProgress;
            }
        }

        public string LoggedInInfo
        {
            get { return _loggedInInfo; }
        }

        public HypervHostConfiguration[] AvailableHosts
        {
            get { return _availableHosts; }
        }

        public DeploymentStateEnum DeploymentState
        {
            get { return _deploymentState; }
            set
            {
                // DeploymentStateChanged is raised on every assignment, even when the value is
                // unchanged.
                _deploymentState = value;
                DeploymentStateChanged?.Invoke(_deploymentState);
            }
        }

        /// <summary>
        /// Set by HandleNslookupFailure to the opposite of the rerun choice: true when the user
        /// declined the rerun, false when the user accepted it.
        /// </summary>
        public bool SkipErrorMessageOnce { get; set; }

        /// <summary>
        /// Two engine steps run in order: DiscoverOptions lists the templates, then Select commits
        /// the chosen id; a fault in either throws before any controller is created.
        /// </summary>
        public async Task Initialize()
        {
            HypervTemplateSelectionController selectionCtrl = new HypervTemplateSelectionController(WizardController.GetInstance().EngineController);
            StepRunResult res = await selectionCtrl.DiscoverOptions();
            if (res.IsFaulted)
            {
                throw new Exception(ConstructMessage(res));
            }

            var templateId = "";

            // Takes the first template whose type is the scenario's base template type or derives
            // from it; First throws InvalidOperationException when none matches.
            switch (Scenario)
            {
                case HypervGuestOsConfigurationScenario.DeploymentScenario:
                    Type deploymentType = typeof(HypervGuestOsDeploymentTemplate);
                    templateId = selectionCtrl.Configuration.AvailableTemplates.First(m => m.Type.IsSubclassOf(deploymentType) || m.Type == deploymentType).Id;
                    break;
                case HypervGuestOsConfigurationScenario.ScalabilityScenario:
                    Type scalabilityType = typeof(HypervGuestOsScalabilityTemplate);
                    templateId = selectionCtrl.Configuration.AvailableTemplates.First(m => m.Type.IsSubclassOf(scalabilityType) || m.Type == scalabilityType).Id;
                    break;
                case HypervGuestOsConfigurationScenario.UpdateScenario:
                    Type updateType = typeof(EvveVex.SmartDeployment.Templates.Update.UpdateTemplate);
                    templateId = selectionCtrl.Configuration.AvailableTemplates.First(m => m.Type.IsSubclassOf(updateType) || m.Type == updateType).Id;
                    break;
                default:
                    throw new ArgumentException();
            }

            selectionCtrl.Configuration.TemplateId = templateId;
            res = await selectionCtrl.Select();
            if (res.IsFaulted)
            {
                throw new Exception(ConstructMessage(res));
            }

            // The controller and its progress tracker are created only after Select succeeds and
            // both refer to the same controller; the update scenario selects its template but
            // creates neither.
            switch (Scenario)
            {
                case HypervGuestOsConfigurationScenario.DeploymentScenario:
                {
                        HypervGuestOsDeploymentTemplateController ctrl = new HypervGuestOsDeploymentTemplateController(WizardController.GetInstance().EngineController);
                        _templateCtrl = ctrl;
                        _templateProgress = new TemplateProgressController2(ctrl);
                        break;
                    }
                case HypervGuestOsConfigurationScenario.ScalabilityScenario:
                {
                        HypervGuestOsScalabilityTemplateController ctrl = new HypervGuestOsScalabilityTemplateController(WizardController.GetInstance().EngineController);
                        _templateCtrl = ctrl;
                        _templateProgress = new TemplateProgressController2(ctrl);
                        break;
                    }
                case HypervGuestOsConfigurationScenario.UpdateScenario:
                    break;

                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Multi-host form: each address becomes its own hypervisor entry, and no cluster
        /// connection is set.
        /// </summary>
        public async Task ConnectAndQueryData(string ssyAddress, SecureString ssyPassword, string[] addresses, string username = null, SecureString password = null)
        {
            NetworkCredential cred = null;
            // A credential is built only when both username and password are given; otherwise
            // hosts get a null credential, and all entries share the same NetworkCredential
            // object.
            if (username != null && password != null)
            {
                cred = new NetworkCredential(username, password);
            }

            Configuration.Hypervisors = addresses.Select(address => new HypervHostConfiguration() { Connection = new StorableConnectionData() { Host = address, Credential = cred } }).ToArray();

            // Scalability also needs an initial connection to ssyAddress, made with a fixed local
            // account and ssyPassword, and it keeps the same host credential.
            if (Scenario == HypervGuestOsConfigurationScenario.ScalabilityScenario)
            {
                ((HypervGuestOsScalabilityConfiguration)Configuration).InitialConnection = new StorableConnectionData() { Host = ssyAddress, Credential = new NetworkCredential(".\\DcsAdmin", ssyPassword) };
                ((HypervGuestOsScalabilityConfiguration)Configuration).HostCredential = cred;
            }

            await QueryData();
            


            // Shows the username, which may be null, next to a generic display name instead of a
            // host; this line is reached only if QueryData did not throw.
            _loggedInInfo = string.Format(Properties.Resources.MainLoggedInInfo, username, Properties.Resources.BunchOfHostsDisplayName);
        }

        /// <summary>
        /// Single-address form: the address is stored as the cluster connection instead of a host
        /// list.
        /// </summary>
        public async Task ConnectAndQueryData(string ssyAddress, SecureString ssyPassword, string address, string username = null, SecureString password = null)
        {

            NetworkCredential cred = null;
            if (username != null && password != null)
            {
                cred = new NetworkCredential(username, password);
            }

            StorableConnectionData conn = new StorableConnectionData() { Host = address, Credential = cred };
            Configuration.ClusterConnection = conn;
            if (Scenario == HypervGuestOsConfigurationScenario.ScalabilityScenario)
            {
                ((HypervGuestOsScalabilityConfiguration)Configuration).InitialConnection = new StorableConnectionData() { Host = ssyAddress, Credential = new NetworkCredential(".\\DcsAdmin", ssyPassword) };
                ((HypervGuestOsScalabilityConfiguration)Configuration).HostCredential = cred;
            }

            await QueryData();

            // Here the address itself is shown next to the username.
            _loggedInInfo = string.Format(Properties.Resources.MainLoggedInInfo, username, address);
        }
        
        /// <summary>
        /// Task names from the progress tracker are passed to ProgressChanged only while the query
        /// runs; the finally block removes the handler so repeated queries do not stack
        /// subscriptions.
        /// </summary>
        private async Task QueryData()
        {
            TemplateProgress.TaskChanged += Cluster_TaskChanged;
            TemplateProgress.Reset();
            try
            {
                // Scalability runs Discover before QueryData; a fault here skips the query.
                if (Scenario == HypervGuestOsConfigurationScenario.ScalabilityScenario)
                {
                    StepRunResult res = await ((HypervGuestOsScalabilityTemplateController)_templateCtrl).Discover();
                    if (res.IsFaulted)
                    {
                        throw new Exception(ConstructMessage(res));
                    }
                }

                StepRunResult result = await _templateCtrl.QueryData();
                if (result.IsFaulted)
                {
                    throw new Exception(ConstructMessage(result));
                }
            }
            finally
            {
                TemplateProgress.TaskChanged -= Cluster_TaskChanged;
            }

            // Runs only when every step succeeded, so a failed query leaves the previous host list
            // in place.
            _availableHosts = Configuration.Hypervisors?.Cast<HypervHostConfiguration>().ToArray();
        }

        public async Task LoadXmlConfiguration(string fileName)
        {
            // The path must be set on the configuration before the controller's load step reads
            // it.
            Configuration.XmlConfigurationPath = fileName;
            StepRunResult res = await _templateCtrl.LoadXmlConfiguration();
            if (res.IsFaulted)
            {
                throw new Exception(ConstructMessage(res));
            }
        }

        /// <summary>
        /// Builds the workflow and retries while HandleNslookupFailure reports that the name lookup
        /// check was the only failure and the user chose a rerun; any other fault throws.
        /// </summary>
        public async Task Deploy()
        {
            RaiseProgressChanged("Build deployment workflow.");
            bool handleNslookupFailure;
            do
            {
                handleNslookupFailure = false;
                // Reset before each build attempt so progress starts over on a rerun.
                _templateProgress.Reset();
                StepRunResult res = await GetInstance().TemplateCtrl.BuildWorkflow();
                if (res.IsFaulted)
                {
                    handleNslookupFailure = HandleNslookupFailure(res);

                    if (!handleNslookupFailure)
                    {
                        throw new Exception(ConstructMessage(res));
                    }
                }
            }
            while (handleNslookupFailure);

            RaiseProgressChanged("Deploying...");

            // Engine action events are attached only for this run; the finally block removes all
            // four so a later Deploy does not get duplicate events.
            WizardController.GetInstance().EngineController.ActionStarting += ClusterDeploy_ActionStarting;
            WizardController.GetInstance().EngineController.ActionStarting += ClusterDeploy_ActionStarting_ForTelemetryPlugin;
            WizardController.GetInstance().EngineController.ActionCompleted += ClusterDeploy_ActionCompleted;
            WizardController.GetInstance().EngineController.ActionCompleted += ClusterDeploy_ActionCompleted_ForTelemetryPlugin;

            _templateProgress.Reset();
            try
            {
                StepRunResult res = await GetInstance().TemplateCtrl.Deploy();
                if (res.IsFaulted)
                {
                    throw new Exception(ConstructMessage(res));
                }
            }
            finally
            {
                WizardController.GetInstance().EngineController.ActionStarting -= ClusterDeploy_ActionStarting;
                WizardController.GetInstance().EngineController.ActionStarting -= ClusterDeploy_ActionStarting_ForTelemetryPlugin;
                WizardController.GetInstance().EngineController.ActionCompleted -= ClusterDeploy_ActionCompleted;
                WizardController.GetInstance().EngineController.ActionCompleted -= ClusterDeploy_ActionCompleted_ForTelemetryPlugin;
            }
        }

        private void ClusterDeploy_ActionCompleted(NTree<EvveVex.SmartDeployment.Engine.Model.Action> action, OperationActionResult result)
        {
            RaiseProgressChanged("");
        }

        /// <summary>
        /// After the telemetry action finishes, deletes the temporary export file while ignoring
        /// any error, then clears the path whether or not the delete worked.
        /// </summary>
        private void ClusterDeploy_ActionCompleted_ForTelemetryPlugin(NTree<EvveVex.SmartDeployment.Engine.Model.Action> action, OperationActionResult result)
        {
            if (TmyLogName.Equals(action.Data.Name))
            {
                try
                {
                    File.Delete(Configuration.TmyDataSourceFilePath);
                }
                catch
                {
                    //ignored
                }
                Configuration.TmyDataSourceFilePath = null;
            }
        }

        private void ClusterDeploy_ActionStarting(NTree<EvveVex.SmartDeployment.Engine.Model.Action> action)
        {
            RaiseProgressChanged(action.Data.Caption);
        }

        private void ClusterDeploy_ActionStarting_ForTelemetryPlugin(NTree<EvveVex.SmartDeployment.Engine.Model.Action> action)
        {
            if (TmyLogName.Equals(action.Data.Name))
            {

                Tools.WriteTelemetryLog("Wizard finished");

                // Points the destination at a fixed file in the plugin folder and the source at a
                // new temporary path.
                Configuration.TmyDataDestinationFilePath = System.IO.Path.Combine(@"C:\Program Files\EvveVex\Extensions\TMY\Plugins\SmartDeployment", "SmartDeploymentEvents.json");
                Configuration.TmyDataSourceFilePath = System.IO.Path.GetTempFileName();
                // GetTempFileName creates an empty file; deleting it keeps only the unique name,
                // so the export writes a new file at that path.
                File.Delete(Configuration.TmyDataSourceFilePath);

                Tools.ExportTelemetryLog(new FileInfo(Configuration.TmyDataSourceFilePath));
            }
        }

        private void Cluster_TaskChanged(string taskName)
        {
            RaiseProgressChanged(taskName);
        }

        protected virtual void RaiseProgressChanged(string status)
        {
           ProgressChanged?.Invoke(status);
        }

        /// <summary>
        /// Builds one bullet line for each failed action and joins them with newlines. An action's
        /// standard details text is used when present, and the result name otherwise. Trailing
        /// periods are trimmed and exactly one is added. Example: caption Copy files with details
        /// "Disk full.." gives "• Copy files: Disk full.", and with no details it gives "• Copy
        /// files: Failed.".
        /// </summary>
        private string ConstructMessage(StepRunResult result)
        {
            var failedActions = result.Actions.Where(a => a.Result == OperationActionResult.Failed)
                .Select(a =>
                {
                    string details = !string.IsNullOrEmpty(a.Details?.Text) && a.Details.Type == ActionDetailsType.Standard ? a.Details.Text : a.Result.ToString();
                    return $"• {a.Caption}: {details.TrimEnd('.')}.";
                });

            return string.Join("\n", failedActions) ?? "";
        }

        /// <summary>
        /// Treats the fault as recoverable only when exactly one action failed and that action is
        /// named NslookupVmNames; the handler's answer decides the rerun, and with no subscriber
        /// the answer is false. Example: with two failed actions it returns false at once and
        /// leaves the configuration unchanged.
        /// </summary>
        private bool HandleNslookupFailure(StepRunResult result)
        {
            OperationAction[] failedActions = result.Actions.Where(a => a.Result == OperationActionResult.Failed).ToArray();
            if (failedActions.Length == 1 && "NslookupVmNames".Equals(failedActions[0].Name))
            {
                bool rerun = NslookupFailure != null && NslookupFailure.Invoke(failedActions[0]);

                // A rerun turns off the lookup validation so the next build does not fail the same
                // way.
                Configuration.SkipNslookupValidation = rerun;

                //cache bool so that it will show Nslookup failures next time that deployment is ran
                SkipErrorMessageOnce = !rerun;

                return rerun;
            }

            return false;
        }
    }
}
