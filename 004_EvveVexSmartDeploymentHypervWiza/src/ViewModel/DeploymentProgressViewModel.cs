/*
 * Drives the deployment progress page. StartDeployment subscribes to the shared cluster's progress
 * controller and its name-lookup failure event, awaits Cluster.Deploy, and reports success or
 * failure through UpdateStatus and message boxes. While the run lasts, each progress or task event
 * rebuilds the Servers array from the controller's parallel tasks, so the per-server list is
 * replaced as a whole rather than edited. IsDeployProgress, ShowAbortButton and AbortRequested
 * together decide the exit button's caption and whether it is enabled. MessageBoxService must be
 * assigned before StartDeployment runs, because both the success and the error paths call it.
 */
using System;
using System.Linq;
using System.Windows;
using EvveVex.SmartDeployment.Clients.Common.WpfHelper;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Extensions.Controllers;
using EvveVex.SmartDeployment.HypervWizard.Helper;
using EvveVex.SmartDeployment.HypervWizard.Model;
using EvveVex.SmartDeployment.HypervWizard.Properties;
using EvveVex.SmartDeployment.HypervWizard.ViewModel.Common;
using EvveVex.SmartDeployment.Telemetry.Common;

namespace EvveVex.SmartDeployment.HypervWizard.ViewModel
{
    public class DeploymentProgressViewModel : BindableBase
    {
        /// <summary>
        /// The constructor overwrites this initial true with false through SetValues.
        /// </summary>
        private bool _isDeployProgress = true;
        private HypervServer[] _servers;
        private bool _abortRequested;

        public DeploymentProgressViewModel()
        {
            Initialize();
        }

        /// <summary>
        ///     Provided MessageBoxService
        /// </summary>
        public IMessageBoxService MessageBoxService { get; set; }


        public System.Action CloseAction { get; set; }


        public HypervServer SelectedServer { get; set; }


        /// <summary>
        /// Replacing this object raises no change notification, so this class changes its
        /// properties in place instead of replacing it.
        /// </summary>
        public UpdateStatus UpdateStatus { get; set; }


        public HypervServer[] Servers
        {
            get => _servers;

            set
            {
                _servers = value;
                RaisePropertyChanged("Servers");
            }
        }

        /// <summary>
        /// Determines if the deployment is in progress and the progress bar
        /// should be displayed. Otherwise the progress bar will be hidden.
        /// </summary>
        public bool IsDeployProgress
        {
            get => _isDeployProgress;

            set
            {
                _isDeployProgress = value;
                RaisePropertyChanged("IsDeployProgress");
                // ExitButtonCaption and ExitButtonEnabled are computed from this flag, so they are
                // announced again here; without this the button would keep its old caption and
                // state.
                RaisePropertyChanged("ExitButtonCaption");
                RaisePropertyChanged("ExitButtonEnabled");
            }
        }

        /// <summary>
        /// Determines if to show the abort option if deployment is in progress.
        /// </summary>
        public bool ShowAbortButton { get; set; }

        /// <summary>
        /// Determines if user requested to abort the deployment in progress.
        /// </summary>
        public bool AbortRequested
        {
            get => _abortRequested;

            set
            {
                _abortRequested = value;
                RaisePropertyChanged("AbortRequested");
                // Only ExitButtonEnabled depends on AbortRequested; the caption does not.
                RaisePropertyChanged("ExitButtonEnabled");
            }
        }

        /// <summary>
        /// The caption is Abort only while a deployment runs with the abort option on; in every
        /// other case it is Close.
        /// </summary>
        public string ExitButtonCaption => IsDeployProgress && ShowAbortButton
                    ? Resources.OptionAbort
                    : Resources.OptionClose;

        /// <summary>
        /// Example: while deploying with ShowAbortButton false, the button is disabled. With
        /// ShowAbortButton true and no abort yet, it is enabled. Once AbortRequested becomes true,
        /// it stays disabled until IsDeployProgress turns false.
        /// </summary>
        public bool ExitButtonEnabled => !IsDeployProgress || (ShowAbortButton && !AbortRequested);

        /// <summary>
        /// Fetched from the cluster singleton on each access rather than cached.
        /// </summary>
        public TemplateProgressController2 TemplateProgress => Cluster.GetInstance().TemplateProgress;

        /// <summary>
        /// Callers cannot await this async void method. Exceptions from Deploy are caught below,
        /// and the finally block detaches the handlers so a later call does not add a second
        /// subscription.
        /// </summary>
        public async void StartDeployment()
        {
            TemplateProgress.TaskChanged += DeploymentCurrentTask_TaskChanged;
            TemplateProgress.ProgressChanged += DeploymentProgressValue_ProgressChanged;
            TemplateProgress.Reset();

            Cluster.GetInstance().NslookupFailure += DeploymentProgressViewModel_NslookupFailure;

            IsDeployProgress = true;
            UpdateStatus.Status = StepStatus.Running;
            Cluster.GetInstance().DeploymentState = DeploymentStateEnum.InProgress;

            try
            {
                // The cluster state stays InProgress until Deploy completes or throws.
                await Cluster.GetInstance().Deploy();
                UpdateStatus.Status = StepStatus.Passed;
                Cluster.GetInstance().DeploymentState = DeploymentStateEnum.Finished;

                MessageBoxService.Show(Resources.DeploymentCompletedDescription, Resources.DeploymentCompleted,
                                       MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Set here, before any dialog, so the exit button already reads Close and is
                // enabled while the error box is open; finally sets it again for the success path.
                IsDeployProgress = false;

                UpdateStatus.Status = StepStatus.Failed;
                UpdateStatus.Details = ex.Message;
                UpdateStatus.CurrentTask = string.Empty;

                // When the user asked to abort, the failure is recorded but no telemetry or dialog
                // follows; finally still runs.
                if (AbortRequested)
                    return;

                // A one-shot flag on the cluster: it suppresses a single error dialog and
                // telemetry entry, and it is cleared so the next failure is reported normally.
                if (Cluster.GetInstance().SkipErrorMessageOnce)
                {
                    Cluster.GetInstance().SkipErrorMessageOnce = false;
                    return;
                }

                Telemetry.Common.Clients.Tools.WriteTelemetryLog("Deploy stopped", new[]
                {
                    new TmyEventParam
                    {
                        Name = "Exception", Value = MaskExceptionDetails(ex)
                    }
                });

                // The extra description is appended only for the DefaultUI wizard type; otherwise
                // the text is the message followed by one newline.
                MessageBoxService.Show(ex.Message +
                                       Environment.NewLine + (
                                           Wizard.GetInstance().WizardType == WizardType.DefaultUI
                                               ? Environment.NewLine + Resources.DeploymentErrorDescription
                                               : string.Empty),
                                       Resources.DeploymentError,
                                       MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on the success, error, abort and skip paths alike; the -= calls must target
                // the same controller instance that was subscribed.
                IsDeployProgress = false;
                TemplateProgress.TaskChanged -= DeploymentCurrentTask_TaskChanged;
                TemplateProgress.ProgressChanged -= DeploymentProgressValue_ProgressChanged;
                Cluster.GetInstance().NslookupFailure -= DeploymentProgressViewModel_NslookupFailure;
            }
        }

        /// <summary>
        /// Returns only the full type name, e.g. "System.TimeoutException", so the message and
        /// stack trace stay out of telemetry.
        /// </summary>
        internal static string MaskExceptionDetails(Exception ex)
        {
            return ex.GetType().FullName;
        }

        #region Private Helper Methods

        private void Initialize()
        {
            // bool.Parse accepts only "True" or "False" in any case; any other setting value
            // throws FormatException from the constructor.
            ShowAbortButton = bool.Parse(Properties.Settings.Default.ShowAbortButton);
            SetValues();
        }

        private void SetValues()
        {
            // Writes the field directly, so no change notifications are raised during
            // construction.
            _isDeployProgress = false;

            UpdateStatus = new UpdateStatus
            {
                ProgressValue = 0,
                Status = StepStatus.Pending
            };
        }

        private void DeploymentProgressValue_ProgressChanged(double commandprogress)
        {
            UpdateStatus.ProgressValue = commandprogress;
            // Every progress tick rebuilds the whole per-server list.
            UpdateServers();
        }

        private void DeploymentCurrentTask_TaskChanged(string taskName)
        {
            UpdateStatus.CurrentTask = taskName;
            UpdateServers();
        }

        /// <summary>
        /// Returns true when the user answers Yes, and that value goes back to the code raising the
        /// cluster's NslookupFailure event. The question is added only for DefaultUI, so other
        /// wizard types show just the details followed by a period.
        /// </summary>
        private bool DeploymentProgressViewModel_NslookupFailure(OperationAction action)
        {
            var dnsCheckFailed = MessageBoxResult.Yes == MessageBoxService.Show(
                                     $"{action.Details}.\n\n{(Wizard.GetInstance().WizardType == WizardType.DefaultUI ? Resources.NslookupFailureQuestion : string.Empty)}",
                                     action.Caption, MessageBoxButton.YesNo, MessageBoxImage.Warning);

            // Logs the action's type name and the answer, not the details text.
            Telemetry.Common.Clients.Tools.WriteTelemetryLog("Message Box is shown", new[]
            {
                new TmyEventParam
                {
                    Name = "Details", Value = action.GetType().FullName
                },

                new TmyEventParam
                {
                    Name = "MessageBoxResult", Value = dnsCheckFailed
                                                           ? MessageBoxResult.Yes.ToString()
                                                           : MessageBoxResult.No.ToString()
                }
            });

            return dnsCheckFailed;
        }

        private void UpdateServers()
        {
            // Builds one HypervServer per parallel task, sorted by name, and the Servers setter
            // then raises the change. TaskStartTime is the action's start in local short-time
            // form, or empty when the action has not started.
            Servers = TemplateProgress.ParallelTasks.Select(task => new HypervServer
                                                          {
                                                              Name = task.Name,
                                                              UpdateStatus = new UpdateStatus
                                                              {
                                                                  ProgressValue = task.Progress,
                                                                  Status = FromAction(task.LastRunningOrFirstFailedAction),
                                                                  CurrentTask =
                                                                      task.LastRunningOrFirstFailedAction.Caption,
                                                                  TaskStartTime = task.LastRunningOrFirstFailedAction
                                                                                      .Started?.ToLocalTime()
                                                                                      .ToShortTimeString() ?? string
                                                                                      .Empty,
                                                                  Details = task.LastRunningOrFirstFailedAction.Details
                                                              }
                                                          }).OrderBy(h => h.Name)
                                           .ToArray();
        }

        /// <summary>
        /// Running maps to Running. Complete with a Failed result maps to Failed, Complete with any
        /// other result maps to Passed, and every other status maps to Pending.
        /// </summary>
        private StepStatus FromAction(OperationAction action)
        {
            switch (action.Status)
            {
                case OperationActionStatus.Running:
                    return StepStatus.Running;
                case OperationActionStatus.Complete:
                    if (action.Result == OperationActionResult.Failed)
                        return StepStatus.Failed;
                    return StepStatus.Passed;
                default:
                    return StepStatus.Pending;
            }
        }

        #endregion
    }
}
