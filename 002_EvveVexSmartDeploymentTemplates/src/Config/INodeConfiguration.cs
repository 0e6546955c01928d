/*
 * Validated settings that carry the stored connection data for one node.
 */
using EvveVex.SmartDeployment.Engine.Common.Validation;

namespace EvveVex.SmartDeployment.Templates.Config
{
    public interface INodeConfiguration : IWithValidation
    {
        StorableConnectionData NodeConnection { get; set; }
    }
}
