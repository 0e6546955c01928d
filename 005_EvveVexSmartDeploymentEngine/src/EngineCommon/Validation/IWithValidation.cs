/*
 * Lets an item report its own problems as ValidationResult entries.
 */
using System.Collections.Generic;

namespace EvveVex.SmartDeployment.Engine.Common.Validation
{
    public interface IWithValidation
    {
        IEnumerable<ValidationResult> Validate();
    }
}
