/*
 * Drives the update page of the wizard: it takes the initial server and its credentials, connects
 * through the update controller to get the server list, lets the user reorder that list, then runs
 * the update steps and reports progress and per-server status. Test Connection and Update both go
 * through Connect, which rebuilds the controller's initial server and replaces Servers. Update
 * then runs __PreUpdate_1, __PreUpdate_2, one UpdateServer per server in list order, and
 * PostUpdate, and stops at the first faulted result. Engine action events feed the current task
 * shown in the overall and per-server status, and a pair of handlers creates and removes a
 * temporary telemetry file around the WriteTmyLog operation. CommandRunning gates every command
 * and every engine event handler.
 */
using EvveVex.SmartDeployment.Clients.Common.WpfHelper;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Extensions.Controllers;
using EvveVex.SmartDeployment.HypervWizard.Model;
using EvveVex.SmartDeployment.HypervWizard.ViewModel.Common;
using EvveVex.SmartDeployment.Templates.Update;
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Security;
using System.Net;
using System.Windows;
using System.IO;
using EvveVex.SmartDeployment.Telemetry.Common.Clients;
using EvveVex.SmartDeployment.HypervWizard.Helper;
using EvveVex.SmartDeployment.HypervWizard.Properties;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.Integrations.Common.Core;

namespace EvveVex.SmartDeployment.HypervWizard.ViewModel
{
    /// <summary>
    /// Bindable view model whose property setters raise change notifications and re-query the
    /// commands whose availability depends on those properties.
    /// </summary>
    public class UpdateTemplateViewModel : BindableBase
    {
        /// <summary>
        /// Being true, this makes _controller_EulaAcceptanceRequested accept the EULA without
        /// prompting whenever the controller allows the acceptance to be edited.
        /// </summary>
        private const bool AcceptEulaAtomaticaly = true;

        /// <summary>
        /// Supplies connection, update steps and engine events; this view model writes into its
        /// Configuration directly (initial server, installer path, server order, EULA flag,
        /// passwords, telemetry paths).
        /// </summary>
        private readonly UpdateTemplateController _controller;
        /// <summary>Tracks progress of the template run.</summary>
        private readonly TemplateProgressController _progressController;

        /// <summary>Path to the installer used for the update.</summary>
        public string InstallerPath { get; set; }
     
        /// <summary>List of server addresses that user can add to update list.</summary>
        public string[] PotentialServers { get; set; }

        /// <summary>
        /// Null until a connection succeeds and reset to null at the start of each Connect; its
        /// order mirrors _controller.Configuration.Servers, and Reorder swaps both lists together
        /// to keep it that way.
        /// </summary>
        private ObservableCollection<ServerViewModel> _servers;
        /// <summary>List of servers that should be updated with the original server.</summary>
        public ObservableCollection<ServerViewModel> Servers
        {
            get { return _servers; }
            private set
            {
                // Reorder availability depends on the list's count, so both reorder commands are
                // re-queried when the list is replaced.
                if (_servers != value)
                {
                    _servers = value;
                    RaisePropertyChanged(nameof(Servers));
                    UpCommand.RaiseCanExecuteChanged();
                    DownCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private bool _testConnectionEnabled = true;

        public bool TestConnectionEnabled
        {
            get => _testConnectionEnabled;
            set
            {
                _testConnectionEnabled = value;
                RaisePropertyChanged(nameof(TestConnectionEnabled));
            }
        }

        /// <summary>
        /// A value of -1 means nothing is selected, and CanReorder refuses to move anything in that
        /// case.
        /// </summary>
        private int _selectedServerIndex;
        /// <summary>The index of the server which should be manipulated with reordering commands.</summary>
        public int SelectedServerIndex
        {
            get { return _selectedServerIndex; }
            set
            {
                if (_selectedServerIndex != value)
                {
                    _selectedServerIndex = value;
                    RaisePropertyChanged(nameof(SelectedServerIndex));
                    // CanReorder reads this index, so the Up and Down buttons must re-evaluate
                    // whenever it changes.
                    UpCommand.RaiseCanExecuteChanged();
                    DownCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public RelayAsyncCommand TestConnectionCommand { get; set; }
        public RelayAsyncCommand UpdateCommand { get; set; }
        public RelayCommand UpCommand { get; set; }
        public RelayCommand DownCommand { get; set; }

        private bool _commandRunning;
        /// <summary>If command is running ATM.</summary>
        public bool CommandRunning
        {
            get { return _commandRunning; }
            // Every command's can-execute check includes CommandRunning, so all four are
            // re-queried here.
            private set
            {
                _commandRunning = value;
                RaisePropertyChanged(nameof(CommandRunning));

                TestConnectionCommand.RaiseCanExecuteChanged();
                UpdateCommand.RaiseCanExecuteChanged();
                UpCommand.RaiseCanExecuteChanged();
                DownCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Set only after Connect succeeds, and cleared by any change to Server, UserName, Password
        /// or UseDefaultCredentials, so Update connects again after the user edits them.
        /// </summary>
        private bool _connected = false;
        /// <summary>
        /// Holds Update only while the per-server loop runs; during that time the action handlers
        /// also route the current task to the server matching Configuration.CurrentServer.
        /// </summary>
        private ReportingType _reportingType = ReportingType.None;
        /// <summary>
        /// Both events start with an empty handler, so they can be raised without a null check.
        /// </summary>
        public event EventHandler OnUpdateFinish = (a, b) => { };
        public event EventHandler OnUpdateStop = (a, b) => { };
        public IDialogService DialogService { get; set; }
        public IMessageBoxService MessageBoxService { get; set; }

        public UpdateStatus UpdateStatus { get; }

        /// <summary>
        /// Fixed at 100 by the constructor, while ProgressValue follows the progress controller's
        /// reported value.
        /// </summary>
        public double ProgressMax { get; private set; }

        private double _progressValue;

        public double ProgressValue
        {
            get { return _progressValue; }
            set
            {
                _progressValue = value;
                RaisePropertyChanged(nameof(ProgressValue));
            }
        }

        /// <summary>
        /// Both arguments are required. The constructor turns off load and save on the main window,
        /// wires the commands and the controller and engine events, and seeds Server and the
        /// credentials from any initial server already in the configuration.
        /// </summary>
        public UpdateTemplateViewModel(UpdateTemplateController controller, MainWindowViewModel mainModel)
        {
            if (controller == null)
            {
                throw new ArgumentNullException(nameof(controller));
            }

            if (mainModel == null)
            {
                throw new ArgumentNullException(nameof(mainModel));
            }
            _mainModel = mainModel;
            // Chained assignment sets both LoadEnabled and SaveEnabled to false.
            _mainModel.LoadEnabled = _mainModel.SaveEnabled = false;
            TestConnectionCommand = new RelayAsyncCommand(TestConnection, CanTestConnection);
            UpdateCommand = new RelayAsyncCommand(Update, CanUpdate);

            UpCommand = new RelayCommand(ReorderUp, CanReorderUp);
            DownCommand = new RelayCommand(ReorderDown, CanReorderDown);

            UpdateStatus = new UpdateStatus();
            UpdateStatus.SetStatus(StepStatus.Pending);

            _controller = controller;
             _controller.EngineController.ActionCompleted += EngineController_ActionCompleted;
            _controller.EngineController.ActionCompleted += EngineController_ActionCompleted_ForTelemetryPlugin;
            _controller.EngineController.ActionStarting += EngineController_ActionStarting;
            _controller.EngineController.ActionStarting += EngineController_ActionStarting_ForTelemetryPlugin;
            _controller.EulaAcceptanceRequested += _controller_EulaAcceptanceRequested;
            _controller.DcsAdminPasswordRequested += _controller_DcsAdminPasswordRequested;

            _progressController = new TemplateProgressController(_controller);
            ProgressMax = 100;
            _progressController.ProgressChanged += _progressController_ProgressChanged;

            // With no initial server, Server stays null, and the null-conditional check below then
            // selects default credentials.
            _server = _controller.Configuration.InitialServer?.Host;

            if (_controller.Configuration.InitialServer?.Credential == null)
            {
                _useDefaultCredentials = true;
            }
            else
            {
                _userName = _controller.Configuration.InitialServer.Credential.UserName;
                _password = _controller.Configuration.InitialServer.Credential.SecurePassword;
            }
        }

        /// <summary>
        /// Returns without doing anything when the inputs are incomplete. A faulted result is
        /// turned into an exception carrying the ConstructMessage text, so each caller's catch
        /// block reports it.
        /// </summary>
        private async Task Connect()
        {
            if (!CanConnect())
            {
                return;
            }

            _connected = false;
            // Clearing the list first means a failed connection leaves no list from an earlier
            // server on screen.
            Servers = null;

            var initialServer = new Templates.Config.StorableConnectionData() { Host = Server };

            if (!UseDefaultCredentials)
            {
                // Explicit credentials are built from the user name and the SecureString password;
                // with default credentials the Credential is left unset.
                initialServer.Credential = new NetworkCredential(UserName, Password);
            }

            // Replaces whatever initial server the configuration held, so the controller connects
            // with the values currently in the form.
            _controller.Configuration.InitialServer = initialServer;

            var result = await _controller.Connect();

            if (result.IsFaulted)
            {
                throw new Exception(ConstructMessage(result));
            }

            _connected = true;
            // One ServerViewModel per configured server, in configuration order; this order is the
            // update order.
            Servers = new ObservableCollection<ServerViewModel>(_controller.Configuration.Servers.Select(s => new ServerViewModel(s)));
        }

        private bool CanConnect()
        {
            // Example: Server "h1", UseDefaultCredentials false, UserName "u" and an empty or null
            // Password gives false, because Length 0 is not greater than 0 and a null length
            // compares as false.
            return !string.IsNullOrEmpty(Server) && (UseDefaultCredentials || ((!string.IsNullOrEmpty(UserName)) && (Password?.Length > 0)));
        }

        private async Task TestConnection(object parameter)
        {
            if (!CanTestConnection())
            {
                return;
            }

            BeginCommand();
            _mainModel.DeployInProgress = true;
            try
            {
                UpdateStatus.SetStatus(StepStatus.Running);
                _progressController.Reset();
                // Only the connect step runs here, so progress is measured against a single
                // command.
                _progressController.CommandCount = 1;

                await Connect();
                UpdateStatus.SetStatus(StepStatus.Passed);

            }
            catch (Exception e)
            {
                UpdateStatus.SetStatus(StepStatus.Failed, e.Message);
                ShowError(e.Message, Resources.UpgradeTestConnection);
            }
            finally
            {
                // Runs on success and on failure, so the commands re-enable and the main window
                // leaves the in-progress state either way.
                EndCommand();
                _mainModel.DeployInProgress = false;
            }
        }

        private bool CanTestConnection(object parameter = null)
        {
            // Also requires the controller to allow editing of the initial server.
            return CanConnect() && (!CommandRunning) && _controller.CanEditInitialServer();
        }

        private async Task Update(object parameter)
        {
            // Even when the update cannot start, OnUpdateStop is raised so listeners see the
            // attempt end.
            if (!CanUpdate())
            {
                OnUpdateStop(this, null);
                return;
            }

            BeginCommand();
            _mainModel.DeployInProgress = true;
            try
            {
                Cluster.GetInstance().DeploymentState = DeploymentStateEnum.InProgress;
                UpdateStatus.SetStatus(StepStatus.Running);

                // An edit since the last connection, or no connection at all, forces a fresh
                // Connect before updating.
                if (!_connected)
                {
                    _progressController.Reset();
                    _progressController.CommandCount = 1;
                    await Connect();
                }

                _controller.Configuration.InstallerPath = InstallerPath;

                _progressController.Reset();
                // Counts the two pre-update steps, PostUpdate and one UpdateServer per server; for
                // example, 2 servers gives 5 commands. The reset discards progress from the
                // connect above.
                _progressController.CommandCount = 3 + Servers.Count;

                var result = await _controller.__PreUpdate_1();
                if (result.IsFaulted)
                {
                    throw new Exception(ConstructMessage(result));
                }

                result = await _controller.__PreUpdate_2();
                if (result.IsFaulted)
                {
                    throw new Exception(ConstructMessage(result));
                }

                // Set before the loop so the engine action handlers start mirroring tasks onto the
                // server being updated.
                _reportingType = ReportingType.Update;
                foreach (var serverModel in Servers)
                { 
                    // In the default UI, a server the controller reports as not rebooted triggers
                    // an informational message before its update starts.
                    if (Wizard.GetInstance().WizardType == WizardType.DefaultUI && false == _controller.IsServerRebooted(serverModel.Server))
                    {
                        ShowMessage(Resources.UpgradeServerUpdateHint,
                            string.Format(Resources.UpgradeServerUpdate, serverModel.Name),
                            MessageBoxButton.OK);
                    }

                    // The inner catch marks only this server as failed and rethrows, so the outer
                    // catch ends the run and later servers keep their current status.
                    try
                    {
                        serverModel.SetStatus(StepStatus.Running);
                        result = await _controller.UpdateServer(serverModel.Server);
                        if (result.IsFaulted)
                        {
                            throw new Exception(ConstructMessage(result));
                        }

                        serverModel.SetStatus(StepStatus.Passed); 
                    }
                    catch (Exception e)
                    {
                        serverModel.SetStatus(StepStatus.Failed, e.Message);
                        throw;
                    }
                }

                // Cleared before PostUpdate so the post-update actions are not looked up against a
                // per-server entry.
                _reportingType = ReportingType.None;

                result = await _controller.PostUpdate();
                if (result.IsFaulted)
                {
                    throw new Exception(ConstructMessage(result));
                }

                UpdateStatus.SetStatus(StepStatus.Passed);
                // OnUpdateFinish is raised only when every step passed, whereas OnUpdateStop is
                // raised in finally on every path.
                OnUpdateFinish(this, null);
                    
            }
            catch (Exception e)
            {
                // Failures are recorded in the status, telemetry and log; the error box appears
                // only in the default UI, so other wizard types finish without a dialog.
                UpdateStatus.SetStatus(StepStatus.Failed, e.Message);
                Tools.WriteTelemetryLog("Deploy stopped",
                    new Telemetry.Common.TmyEventParam{Name="Exception", Value= DeploymentProgressViewModel.MaskExceptionDetails(e)});
                Log.Write(e.Message);
                Log.Write(e.StackTrace);
                if (Wizard.GetInstance().WizardType == WizardType.DefaultUI)
                {
                    ShowError(e.Message, Resources.UpgradeUpdate);
                }
            }
            finally
            {
                // Reset here as well, because an exception can skip the reset after the loop.
                _reportingType = ReportingType.None;
                EndCommand();
                OnUpdateStop(this, null);
                _mainModel.DeployInProgress = false;
            }
        }

        private bool CanUpdate(object parameter = null)
        {
            // Also false once the controller reports the template completed, which blocks a second
            // update run.
            return CanConnect() && (!CommandRunning) && (!_controller.TemplateCompleted);
        }

        private void ReorderUp(object parameter)
        {
            Reorder(-1);
        }

        private void ReorderDown(object parameter)
        {
            Reorder(1);
        }

        /// <summary>
        /// Swaps the selected entry with its neighbour in both the configuration list and the view
        /// list, then moves the selection along. Example: index 2 with offset -1 swaps entries 1
        /// and 2 in both lists and sets the selection to 1.
        /// </summary>
        private void Reorder(int offset)
        {
            if (!CanReorder(offset))
            {
                return;
            }

            var index = SelectedServerIndex;

            ReorderList((IList)_controller.Configuration.Servers, index, offset);
            ReorderList(Servers, index, offset);
            SelectedServerIndex = index + offset;
        }

        private bool CanReorderUp(object parameter)
        {
            return CanReorder(-1);
        }

        private bool CanReorderDown(object parameter)
        {
            return CanReorder(1);
        }

        private bool CanReorder(int offset)
        {
            var index = SelectedServerIndex;

            // Example: with 3 servers, index 2 and offset 1 gives 3, which is not below 3, so this
            // is false. A null list counts as 0, which rules out any move.
            return (index != -1 && (((index + offset) >= 0) && (index + offset) < (Servers?.Count ?? 0)))
                && (!CommandRunning) && _controller.CanEditUpdateOrder();
        }

        /// <summary>
        /// Swaps the entries at index and index + offset; a target outside the list leaves the list
        /// unchanged.
        /// </summary>
        private static void ReorderList(IList list, int index, int offset)
        {
            if ((index + offset) < 0 || (index + offset) >= list.Count)
            {
                return;
            }

            var item = list[index + offset];
            list[index + offset] = list[index];
            list[index] = item;
        }

        private void BeginCommand()
        {
            CommandRunning = true;
        }

        private void EndCommand()
        {
            CommandRunning = false;
            // Asks WPF to re-query CanExecute on bound commands, which covers commands whose state
            // may have changed during the run.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Builds one line per Failed action as "Caption: text.", where text is the details text
        /// when it is non-empty and of General type, and the result name otherwise. Trailing
        /// periods are trimmed before one is added, so "Disk full." stays "Disk full." and does not
        /// become "Disk full..". With no failed actions, only the header line remains.
        /// </summary>
        private string ConstructMessage(StepRunResult result)
        {
            var errors = result.Actions
                .Where(a => a.Result == OperationActionResult.Failed)
                .Select(a =>
                {
                    var action = !string.IsNullOrEmpty(a.Details?.Text) && a.Details.Type == ActionDetailsType.General ? a.Details.Text : a.Result.ToString();

                    return $"{a.Caption}: {action.TrimEnd('.')}.";
                });

            return $"Step execution failure.\n{string.Join("\n", errors)}";
        }

        private MessageBoxResult ShowMessage(string message, string caption, MessageBoxButton button = MessageBoxButton.OK)
        {
            return MessageBoxService.Show(message, caption, button, MessageBoxImage.Information);
        }
        private MessageBoxResult ShowError(string message, string caption)
        {
            return MessageBoxService.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void EngineController_ActionStarting(NTree<Engine.Model.Action> action)
        {
            if (!CommandRunning)
            {
                return;
            }

            // Only operation actions are reported as tasks; other engine actions are ignored.
            if ((action.Data as Engine.Model.OperationAction) == null)
            {
                return;
            }

            UpdateStatus.SetCurrentTask(action.Data as OperationAction);

            if (_reportingType == ReportingType.Update)
            {
                // Finds the server view model whose Server equals the controller's CurrentServer,
                // which is the server being updated.
                Servers.First(s => s.Server == _controller.Configuration.CurrentServer).SetCurrentTask(action.Data as OperationAction);
            }
        }

        private void EngineController_ActionCompleted(NTree<Engine.Model.Action> action, OperationActionResult result)
        {
            if (!CommandRunning)
            {
                return;
            }

            if ((action.Data as Engine.Model.OperationAction) == null)
            {
                return;
            }

            // Clears the task shown for the overall status, and below it the task of the current
            // server during the per-server loop.
            UpdateStatus.CurrentTask = null;

            if (_reportingType == ReportingType.Update)
            {
                Servers.First(s => s.Server == _controller.Configuration.CurrentServer).UpdateStatus.CurrentTask = null;
            }
        }

        /// <summary>
        /// Name of the engine operation around which the telemetry log file is prepared and
        /// removed.
        /// </summary>
        private const string TmyLogName = "WriteTmyLog";

        private void EngineController_ActionStarting_ForTelemetryPlugin(NTree<Engine.Model.Action> action)
        {
            if (!CommandRunning)
            {
                return;
            }
            // Acts only on the operation with this name and ignores every other operation.
            if(!TmyLogName.Equals(((Engine.Model.Operation)action.Data).Name)) {
                return;
            }
            Tools.WriteTelemetryLog("Wizard finished");
            // Destination where the plugin's events JSON file is placed, under the extension's
            // plugins folder.
            _controller.Configuration.TmyDataDestinationFilePath =
                Path.Combine("C:\\Program Files\\EvveVex\\Extensions\\TMY\\Plugins\\SmartDeployment",
                "SmartDeploymentEvents.json");
            // GetTempFileName creates an empty, uniquely named file; deleting it on the next line
            // leaves a free path that ExportTelemetryLog then writes to.
            _controller.Configuration.TmyDataSourceFilePath = Path.GetTempFileName();

         
            File.Delete(_controller.Configuration.TmyDataSourceFilePath);
            Tools.ExportTelemetryLog(new FileInfo(_controller.Configuration.TmyDataSourceFilePath));
        }
        private void EngineController_ActionCompleted_ForTelemetryPlugin(NTree<Engine.Model.Action> action, OperationActionResult result)
        {
            if (!CommandRunning)
            {
                return;
            }
            if (!TmyLogName.Equals(((Engine.Model.Operation)action.Data).Name))
            {
                return; 
            }

            // Deletion failures are ignored, and the path is cleared either way so the
            // configuration no longer points at the temporary file.
            try
            {
                File.Delete(_controller.Configuration.TmyDataSourceFilePath);
            }
            catch
            {

            }
            _controller.Configuration.TmyDataSourceFilePath = null;
        }
    


        /// <summary>
        /// Forwards each progress report to the bound ProgressValue, measured against ProgressMax.
        /// </summary>
        private void _progressController_ProgressChanged(double commandProgress)
        {
            ProgressValue = commandProgress;
        }

        #region Accept Eula

        private void _controller_EulaAcceptanceRequested()
        {
            // Nothing is changed when the controller does not allow the EULA acceptance to be
            // edited.
            if (!_controller.CanEditEulaAcceptance())
            {
                return;
            }

            if (AcceptEulaAtomaticaly)
            {
                _controller.Configuration.EulaAccepted = true;
            }
        }

        #endregion

        #region DCSAdmin password

        private void _controller_DcsAdminPasswordRequested()
        {
            // Nothing is changed when the controller does not allow the DCS admin password to be
            // edited.
            if (!_controller.CanEditDcsAdminPassword())
            {
                return;
            }

            switch (Wizard.GetInstance().WizardType)
            {
                case WizardType.DefaultUI:
                    // In the default UI, the dialog's view model works on the controller's
                    // configuration, so the password entered there lands in the configuration.
                    var dcsAdminConfigurationViewModel = new DcsAdminConfigurationViewModel(_controller.Configuration);
                    DialogService.ShowDialog(WizardPage.DcsAdminWindow, dcsAdminConfigurationViewModel);
                    break;
                default:
                    // Other wizard types take the password from the unattended update parameters
                    // and store it in the configuration as a plain string.
                    UnattendedUpdate updateCommandParameters = (UnattendedUpdate)Wizard.GetInstance().CommandParameters;
                    _controller.Configuration.DcsAdminPassword = updateCommandParameters.DcsAdminPassword.ToUnsecureString();
                    break;
            }
        }

        #endregion

        #region ServerName / User Name / Password
        private string _server;
        private string _userName;
        private SecureString _password;
        private bool _useDefaultCredentials;
        /// <summary>
        /// Used to set DeployInProgress on the main window while a command runs.
        /// </summary>
        private readonly MainWindowViewModel _mainModel;

        /// <summary>Name of the initial server to work with.</summary>
        public string Server { get => _server; 
            // Each of the four connection setters clears _connected and re-queries both commands,
            // because CanConnect reads all four values.
            set {
                _server = value;
                _connected = false;
                RaisePropertyChanged(nameof(Server));
                TestConnectionCommand.RaiseCanExecuteChanged();
                UpdateCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>User name used to connect to the Server.</summary>
        public string UserName { get => _userName;
            set {
                _userName = value;
                _connected = false;
                RaisePropertyChanged(nameof(UserName));
                TestConnectionCommand.RaiseCanExecuteChanged();
                UpdateCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>Password used to connect to the Server.</summary>
        public SecureString Password { get => _password; 
            set {
                _password = value;
                _connected = false;
                RaisePropertyChanged(nameof(Password));
                TestConnectionCommand.RaiseCanExecuteChanged();
                UpdateCommand.RaiseCanExecuteChanged();
            }
        }

        public bool UseDefaultCredentials {
            get => _useDefaultCredentials;
            set {
                _useDefaultCredentials = value;
                _connected = false;
                RaisePropertyChanged(nameof(UseDefaultCredentials));
                TestConnectionCommand.RaiseCanExecuteChanged();
                UpdateCommand.RaiseCanExecuteChanged();
            }
        }
        #endregion

        /// <summary>
        /// Selects whether engine action events are also mirrored onto a per-server status.
        /// </summary>
        enum ReportingType
        {
            None,
            Update
        }
    }
}
