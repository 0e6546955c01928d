namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS
{
    /// <summary>
    /// Lists operational scenarios for Proxmox Guest OS automation template.
    /// </summary>
    public enum ProxmoxGuestOsConfigurationScenario
    {
        /// <summary>
        /// Deployment template must be used to deploy Guest OS and SANsymphony into multiple Proxmox servers from scratch.
        /// </summary>
        HciDeployment,

        /// <summary>
        /// Listed after the deployment scenario; it has no summary.
        /// </summary>
        DownloadFiles
    }
}
