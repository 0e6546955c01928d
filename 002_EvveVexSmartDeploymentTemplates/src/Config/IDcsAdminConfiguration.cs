/*
 * Validated settings holding the DcsAdmin password, a flag for skipping its configuration, and a
 * flag for whether skipping is allowed.
 */
using EvveVex.SmartDeployment.Engine.Common.Validation;

namespace EvveVex.SmartDeployment.Templates.Config
{
    public interface IDcsAdminConfiguration : IWithValidation
    {
        string DcsAdminPassword { get; set; }

        bool SkipDcsAdminConfiguration { get; set; }

        bool CanSkipDcsAdminConfiguration { get; set; }
    }
}
