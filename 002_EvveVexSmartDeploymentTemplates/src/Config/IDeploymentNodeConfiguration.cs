namespace EvveVex.SmartDeployment.Templates.Config
{
    /// <summary>
    /// A node that a product is installed on: its connection, the installer package and the EULA
    /// that must be accepted before the installation.
    /// </summary>
    public interface IDeploymentNodeConfiguration : INodeConfiguration, IInstallerConfiguration
    {
    }
}
