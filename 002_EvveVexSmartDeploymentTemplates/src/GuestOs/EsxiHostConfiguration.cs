/*
 * Hypervisor configuration that inherits every stored field and the computer-name validation
 * unchanged.
 */
using EvveVex.SmartDeployment.Engine.Common;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public class EsxiHostConfiguration : HypervisorConfiguration
    {
    }
}
