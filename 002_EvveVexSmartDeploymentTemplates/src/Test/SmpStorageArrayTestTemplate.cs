/*
 * Overrides the SMP storage array template with an empty SetMethods, so it registers no method
 * handlers.
 */
using EvveVex.SmartDeployment.Templates.SMP;

namespace EvveVex.SmartDeployment.Templates.Test
{
    public class SmpStorageArrayTestTemplate : SmpStorageArrayTemplate
    {
        public override void SetMethods()
        {
        }
    }
}
