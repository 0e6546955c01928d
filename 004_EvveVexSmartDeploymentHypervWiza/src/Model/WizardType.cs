/*
 * Run modes set by command-line parsing; None marks that no verb was handled.
 */
namespace EvveVex.SmartDeployment.HypervWizard.Model
{
    public enum WizardType
    {
        UnattendedDeployAdd,
        UnattendedUpdate,
        UnattendedDownload,
        LoadTemplate,
        DefaultUI,
        None,
        Standard
    };
}
