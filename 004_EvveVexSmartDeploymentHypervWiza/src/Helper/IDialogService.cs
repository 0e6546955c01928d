/*
 * Lets callers open a wizard page as a dialog, blocking or awaitable, optionally with a data
 * context object supplied.
 */
using System.Threading.Tasks;

namespace EvveVex.SmartDeployment.HypervWizard.Helper
{
    public interface IDialogService
    {
        void ShowDialog(WizardPage page);
        void ShowDialog(WizardPage page, object dataContext);

        Task ShowDialogAsync(WizardPage page);
        Task ShowDialogAsync(WizardPage page, object dataContext);
    }
}
