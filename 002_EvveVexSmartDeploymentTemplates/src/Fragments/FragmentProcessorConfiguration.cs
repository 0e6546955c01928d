/*
 * Adds nothing to its base; it serves only as FragmentProcessorTemplate's configuration type.
 */
using EvveVex.SmartDeployment.Engine.Model.Config;

namespace EvveVex.SmartDeployment.Templates.Fragments
{
    internal class FragmentProcessorConfiguration : CloneableConfiguration<FragmentProcessorConfiguration>
    {
    }
}
