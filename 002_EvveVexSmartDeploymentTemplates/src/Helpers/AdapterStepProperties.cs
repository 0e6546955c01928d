/*
 * Identifies network-adapter steps and actions in a step tree and finds the adapter settings for a
 * step. A step's adapter position comes from the last element of its tree path, and its server
 * position comes from StepProperties.GetServerIndex. Together they index a jagged array laid out
 * as configuration[server][adapter].
 */
using System;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Templates.BaseOs;

namespace EvveVex.SmartDeployment.Templates.Helpers
{
    public static class AdapterStepProperties
    {
        public const string NetworkingStepName = "Networking";
        public const string NetworkingActionName = "Networking^NICs";

        public static int GetAdapterIndex<T>(NTree<T> step) where T : StorableItem, new()
        {
            // The last path element is treated as 1-based, so a path ending in 3 gives adapter
            // index 2.
            return step.Path[step.Path.Count - 1] - 1;
        }

        public static NicConfiguration GetAdapter<T>(NicConfiguration[][] configuration, NTree<T> step) 
            where T : StorableItem, new()
        {
            return configuration[StepProperties.GetServerIndex(step)][GetAdapterIndex(step)];
        }

        public static bool IsAdapterStep(NTree<Engine.Model.Step> step)
        {
            // The carets on both sides mean "Networking" must appear as a whole caret-delimited
            // segment of NameKey.
            return step.NameKey.Contains(String.Format("^{0}^", NetworkingStepName));
        }

        public static bool IsAdapterAction(NTree<Engine.Model.Action> action)
        {
            return action.NameKey.Contains(String.Format("^{0}^", NetworkingActionName));
        }
    }

}
