/*
 * Overrides the SMP provider template with an empty SetMethods, so it registers no method
 * handlers.
 */
using EvveVex.SmartDeployment.Templates.SMP;

namespace EvveVex.SmartDeployment.Templates.Test
{
    public class SmpProviderTestTemplate : SmpProviderTemplate
    {
        public override void SetMethods()
        {
        }
    }
}
