/*
 * Names each wizard window; the IDialogService methods take one of these values to choose which
 * page to show as a dialog.
 */
namespace EvveVex.SmartDeployment.HypervWizard
{
    public enum WizardPage
    {
        AboutWindow,
        LoginWindow,
        BunchOfHostsWindow,
        VmConfigurationWindow,
        HostConfigurationWindow,
        NetworkConfigurationWindow,
        DeploymentWindow,
        SelectionWindow,
        DcsAdminWindow,
        DownloadWindow,
        SelectWinVersionWindow
    };
}
