/*
 * Virtual port configuration that stores exactly the inherited fields and adds none.
 */
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public class HostPortConfiguration : VirtualPortConfiguration
    {
    }
}
