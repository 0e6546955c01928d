using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Templates.Fragments;
using EvveVex.SmartDeployment.Templates.Helpers;

namespace EvveVex.SmartDeployment.Templates
{
    /// <summary>
    /// Provides a base template for actions.
    /// </summary>
    public abstract class ActionTemplate<T> : MetaConfigurationTemplate<T> where T : ConfigurationBase, new()
    {
        /// <summary>
        ///     Applies the optional fragments to the supplied collection of metas.
        /// </summary>
        /// <param name="metas">The metas.</param>
        public static string[] ApplyFragments(params string[] metas)
        {
            // Static, so it can be called without an action instance; the array returned by
            // Fragment.ApplyFragments is passed back unchanged.
            return Fragment.ApplyFragments(metas);
        }

        /// <summary>
        ///     Converts the supplied raw result state into an engine action operation state.
        /// </summary>
        /// <param name="state">The state.</param>
        public OperationActionResult FromResultState(ResultState state)
        {
            // Uses no instance state, so every derived action maps a given result state the same
            // way; change the mapping in EngineActionConverter, not here.
            return EngineActionConverter.FromResultState(state);
        }
    }
}
