/*
 * Validated EULA settings: the text, whether it was accepted, and whether it may be skipped.
 */
using EvveVex.SmartDeployment.Engine.Common.Validation;

namespace EvveVex.SmartDeployment.Templates.Config
{
    public interface IEulaConfiguration : IWithValidation
    {
        string Eula { get; set; }

        bool EulaAccepted { get; set; }

        bool CanSkipEula { get; set; }
    }
}
