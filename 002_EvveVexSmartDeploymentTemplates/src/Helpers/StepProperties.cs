/*
 * Finds which server a step belongs to. The generic overload uses a "ServerIndex" tag when the
 * step's data carries tags, and otherwise uses the second element of the step's tree path. The
 * string overload matches a step name against the known server step name prefixes.
 */
using System;
using System.Linq;
using EvveVex.Integrations.Common.Pattern;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Collections;

namespace EvveVex.SmartDeployment.Templates.Helpers
{
    public static class StepProperties
    {
        public static string[] ServerStepNames = new[] { "ServerOne", "ServerTwo" };
        /// <summary>
        /// This list holds only "ServerOne" and is used for single-server layouts.
        /// </summary>
        public static string[] SingleServerStepNames = new[] { ServerStepNames[0] };

        private const string ServerIndexTag = "ServerIndex";

        public static int GetServerIndex<T>(NTree<T> step)
            where T : StorableItem, new()
        {
            var tagged = step.Data as ITagged<String>;
            if (tagged != null)
            {
                var tagData = tagged.NamedTagData();
                // An explicit tag takes priority over the tree position, so tagged steps can sit
                // anywhere in the tree.
                if (tagData.Keys.Contains(ServerIndexTag, StringComparer.OrdinalIgnoreCase))
                {
                    return Convert.ToInt32(tagData[ServerIndexTag]);
                }
            }

            // Path[1] is the 1-based position under the root, so a path [x, 2, ...] gives server
            // index 1.
            return step.Path[1] - 1;
        }

        public static Int32 GetServerIndex(String step)
        {
            for (var i = 0; i < ServerStepNames.Length; i++)
            {
                if (step.StartsWith(ServerStepNames[i]))
                {
                    return i;
                }
            }

            // -1 means the name starts with none of the server step names.
            return -1;
        }
    }
}
