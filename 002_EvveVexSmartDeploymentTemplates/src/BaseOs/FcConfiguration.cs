/*
 * A port type that adds nothing to the shared port data and roles.
 */
namespace EvveVex.SmartDeployment.Templates.BaseOs
{
    public class FcConfiguration : PortConfiguration
    {
    }
}
