/*
 * Adds an installer path to the EULA settings, so every installer configuration also carries EULA
 * state.
 */
using EvveVex.SmartDeployment.Engine.Common.Validation;

namespace EvveVex.SmartDeployment.Templates.Config
{
    public interface IInstallerConfiguration : IEulaConfiguration, IWithValidation
    {
        string InstallerPath { get; set; }
    }
}
