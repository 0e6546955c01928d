/*
 * Meta template with no meta lines and no methods, which FragmentMeta uses to load fragment text.
 */
using EvveVex.SmartDeployment.Engine.Model;

namespace EvveVex.SmartDeployment.Templates.Fragments
{
    internal class FragmentProcessorTemplate : MetaConfigurationTemplate<FragmentProcessorConfiguration>
    {
        public override string[] Meta => new string[0];

        public override void SetMethods()
        {
        }
    }
}
