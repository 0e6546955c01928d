/*
 * Validated node settings with a separate storage array connection, plus flags for whether this
 * step may be skipped and whether it is.
 */
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Templates.Config;

namespace EvveVex.SmartDeployment.Templates.SMP
{
    public interface ISmpStorageArrayConfiguration : INodeConfiguration, IWithValidation
    {
        StorableConnectionData StorageArrayConnection { get; set; }
        bool CanSkip { get; set; }
        bool Skip { get; set; }
    }
}
