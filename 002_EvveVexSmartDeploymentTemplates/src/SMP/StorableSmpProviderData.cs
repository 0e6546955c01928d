/*
 * Adds nothing to its base; it is stored host data with its own type.
 */
using EvveVex.SmartDeployment.Templates.Config;

namespace EvveVex.SmartDeployment.Templates.SMP
{
    public class StorableSmpProviderData : StorableHostData
    {

    }
}
