/*
 * Holds one process-wide controller that builds a WinEngine over a Hyper-V template depot and
 * starts it during construction. Callers show wizard pages by passing a WizardPage value;
 * SelectWindow builds a new window for it, assigns the owner, and the window is then shown
 * modally, either blocking or through an awaitable task. Six pages need a view model passed as
 * dataContext and throw ArgumentNullException without one, while the others are built without one.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Workflow;
using EvveVex.SmartDeployment.Engine.Workflow.Exceptions;
using EvveVex.SmartDeployment.Extensions.Controllers;
using EvveVex.SmartDeployment.Extensions.Depot;
using EvveVex.SmartDeployment.HypervWizard.View;
using EvveVex.SmartDeployment.HypervWizard.View.Template;
using EvveVex.SmartDeployment.HypervWizard.ViewModel;

namespace EvveVex.SmartDeployment.HypervWizard
{
    public class WizardController
    {
        /// <summary>
        /// Filled in lazily by GetInstance; stays null until the first call.
        /// </summary>
        private static WizardController _wizard;
        private readonly EngineController _engineController;

        /// <summary>
        /// Returns the stored instance, constructing it under LockThis when none exists yet, so the
        /// engine starts on the first call.
        /// </summary>
        public static WizardController GetInstance()
        {
            if (_wizard == null)
            {
                lock (LockThis)
                {
                    _wizard = new WizardController();
                }
            }
            return _wizard;
        }

        /// <summary>
        /// Private so instances come only from GetInstance; an exception from building or starting
        /// the engine propagates to the GetInstance caller.
        /// </summary>
        private WizardController()
        {
            var engine = new WinEngine(new HypervTemplateDepot());
            _engineController = new EngineController(engine);
            _engineController.Start();
        }

        public EngineController EngineController => _engineController;

        /// <summary>
        /// Blocks until the window closes and returns its ShowDialog result, as set through
        /// DialogResult.
        /// </summary>
        public bool? ShowPage(Window owner, WizardPage page, object dataContext = null)
        {
            var window = SelectWindow(owner, page, dataContext);
            return window.ShowDialog();
        }

        /// <summary>
        /// Resumes after the dialog closes, because ShowDialogAsync completes its task with
        /// ShowDialog's result.
        /// </summary>
        public async Task<bool?> ShowPageAsync(Window owner, WizardPage page, object dataContext = null)
        {
            var window = SelectWindow(owner, page, dataContext);
            return await window.ShowDialogAsync();
        }
        
        /// <summary>
        /// Each call builds a new window, so no page state survives between showings except what
        /// the passed dataContext carries.
        /// </summary>
        private static Window SelectWindow(Window owner, WizardPage page, object dataContext)
        {
            Window window;

            switch (page)
            {
                case WizardPage.AboutWindow:
                    window = new AboutWindow();
                    break;

                case WizardPage.LoginWindow:
                    window = new View.LoginWindow();
                    break;
                    
                case WizardPage.BunchOfHostsWindow:
                    window = new BunchOfHostsWindow();
                    break;

                case WizardPage.VmConfigurationWindow:
                    // These pages take their view model from the caller instead of creating one,
                    // so a null dataContext fails here before any window exists.
                    if (dataContext == null)
                    {
                        throw new ArgumentNullException("dataContext");
                    }
                    window = new VmConfigurationWindow() { DataContext = dataContext };
                    break;

                case WizardPage.HostConfigurationWindow:
                    if (dataContext == null)
                    {
                        throw new ArgumentNullException("dataContext");
                    }

                    window = new HostConfigurationWindow() { DataContext = dataContext };
                    break;

                case WizardPage.NetworkConfigurationWindow:
                    if (dataContext == null)
                    {
                        throw new ArgumentNullException("dataContext");
                    }

                    window = new NetworkConfigurationWindow() { DataContext = dataContext };
                    break;

                case WizardPage.DeploymentWindow:
                    window = new DeploymentProgressWindow();
                    break;

                case WizardPage.SelectionWindow:

                    if (dataContext == null)
                    {
                        throw new ArgumentNullException("dataContext");
                    }
                    window = new SelectionWindow() { DataContext = dataContext };
                    break;

                case WizardPage.SelectWinVersionWindow:

                    if (dataContext == null)
                    {
                        throw new ArgumentNullException("dataContext");
                    }
                    window = new SelectWinVersionWindow() { DataContext = dataContext };
                    break;

                case WizardPage.DcsAdminWindow:

                    if (dataContext == null)
                    {
                        throw new ArgumentNullException("dataContext");
                    }
                    window = new DcsAdminPasswordWindow() { DataContext = dataContext };
                    break;

                case WizardPage.DownloadWindow:
                    window = new DownloadWindow();
                    break;

                // A WizardPage value without a case here raises ArgumentOutOfRangeException
                // instead of returning no window.
                default:
                    throw new ArgumentOutOfRangeException("page", page, null);
            }

            // With Owner set, WPF keeps the dialog above the calling window and minimizes it
            // together with that window.
            window.Owner = owner;
            return window;
        }

        /// <summary>
        /// Used only by GetInstance to serialize construction of the singleton.
        /// </summary>
        private static readonly Object LockThis = new Object();

    }
}
