namespace EvveVex.SmartDeployment.Templates.VasaProvider
{
    using EvveVex.SmartDeployment.Engine.Common.Validation;
    using EvveVex.SmartDeployment.Templates.Config;
    using EvveVex.SmartDeployment.Templates.Settings;

    /// <summary>
    /// Configuration settings for deploying the VASA Provider
    /// </summary>
    public interface IVasaProviderConfiguration : 
        IDeploymentNodeConfiguration,
        INodeConfiguration,
        IWithValidation,
        IInstallerConfiguration,
        IEulaConfiguration,
        IWithSettings
    {
        /// <summary>
        /// Gets or sets port used by the VASA Provider to communicate with the vCenter
        /// </summary>
        ushort Port
        {
            // A ushort limits the value to 0 through 65535, the TCP port range. This contract does
            // not exclude 0.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets SSL certificate passphrase for the secure communication
        /// </summary>
        string DcsVasaPassword
        {
            // The setter and getter mean an implementation must keep the passphrase in a form that
            // can be returned as a string.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets connection data to the VIM
        /// </summary>
        StorableConnectionData VimConnection
        {
            // This can be replaced as a whole object through the setter.
            get;
            set;
        }
    }
}
