namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    /// <summary>
    /// Lists operational scenarios for Hypervisor Guest OS automation template.
    /// </summary>
    public enum HypervGuestOsConfigurationScenario
    {
        /// <summary>
        /// Deployment template must be used to deploy Guest OS and SANsymphony into multiple Hyper-V servers from scratch.
        /// </summary>
        HvsanDeployment,

        /// <summary>
        /// Scalability template must be used to deploy new (extend) Guest OS along with SANsymphony in specified (or running) Guest OS cluster.
        /// </summary>
        HvsanScalability,

        /// <summary>
        /// Update template must be used to update existing Guest OS versions in multiple Hyper-V servers from single Hyper-V server.
        /// </summary>
        HvsanUpdate,
        /// <summary>
        /// Has no summary, unlike the other scenarios; it is listed after the update scenario.
        /// </summary>
        DownloadFiles,

        /// <summary>
        /// A deployment run on a workshop machine; the wizard checks for it when it fills the VM settings.
        /// </summary>
        Workshop,

        /// <summary>
        /// Names the wizard uses for the scenarios above.
        /// </summary>
        Deployment = HvsanDeployment,
        DeploymentScenario = HvsanDeployment,
        DeployCluster = HvsanDeployment,
        Scalability = HvsanScalability,
        ScalabilityScenario = HvsanScalability,
        ScalabilityHostDeployment = HvsanScalability,
        AddNode = HvsanScalability,
        Update = HvsanUpdate,
        UpdateScenario = HvsanUpdate,
        UpdateHvsan = HvsanUpdate,
        DownloadInstallationMedia = DownloadFiles
    }
}
