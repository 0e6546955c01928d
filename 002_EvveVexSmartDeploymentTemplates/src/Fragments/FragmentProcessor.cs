/*
 * Expands placeholder keys such as {VM} in template meta text into the contents of fragment
 * resources, each parsed once into a FragmentMeta when the processor is built. Process calls
 * replace repeatedly until a pass finds no key, so fragments that themselves contain keys are
 * expanded too. The text is split into lines again on each pass.
 */
using System.Collections.Generic;
using System.Linq;
using EvveVex.SmartDeployment.Engine.Common;

namespace EvveVex.SmartDeployment.Templates.Fragments
{
    internal class FragmentProcessor
    {
        private readonly Dictionary<string, FragmentMeta> _map = new Dictionary<string, FragmentMeta>();

        public FragmentProcessor()
        {
            _map.Add("{CLUSTERVD}",             new FragmentMeta(Resources.ClusterVD_fragment));
            _map.Add("{CLUSTERSTORAGE}",        new FragmentMeta(Resources.ClusterStorage_fragment));
            _map.Add("{SHARE}",                 new FragmentMeta(Resources.Share_fragment));
            _map.Add("{CSV}",                   new FragmentMeta(Resources.CSV));
            _map.Add("{VM}",                    new FragmentMeta(Resources.VM_fragment));            
            _map.Add("{SCALEOUTSHARE}",         new FragmentMeta(Resources.ScaleoutShare_fragment));
            _map.Add("{UPDATEVALIDATION}",      new FragmentMeta(Resources.UpdateValidation_fragment));
            _map.Add("{UPDATEEXECUTION}",       new FragmentMeta(Resources.UpdateExecution_fragment));
            _map.Add("{HIK}",                   new FragmentMeta(Resources.HostIntegration_fragment));
            _map.Add("{VDIVOLUME}",             new FragmentMeta(Resources.VdiVolume_fragment));            
            _map.Add("{SMP_PROVIDERNODE}",      new FragmentMeta(Resources.SmpProviderNode_fragment));
            _map.Add("{SMP_STORAGEARRAY}",      new FragmentMeta(Resources.SmpStorageArray_fragment));
        }
        
        public string Process(string meta)
        {
            // Stops only when a full pass makes no substitution.
            while (replace(meta, out meta)) {}
            return meta;
        }

        /// <summary>
        /// <param name="meta">Template for replacement</param>
        /// <param name="replacedMeta">Template with replaced contents</param>
        /// </summary>
        /// <returns>Return true if template has been processed, else false.</returns>
        private bool replace(string meta, out string replacedMeta)
        {
            var lines = Parser.GetLines(meta);
            // Lines between the first two "." lines hold actions, and everything after the second
            // is map text. With no "." line both indexes are -1, the first loop does nothing and
            // the whole meta is treated as map text.
            var stepsStartLine = lines.FindIndex(line => line == ".");
            var actionsEndLine = lines.FindIndex(stepsStartLine + 1, line => line == ".");

            var processed = false;
            for (var i = stepsStartLine + 1; i < actionsEndLine; i++)
            {
                var line = lines[i];
                foreach (var node in _map)
                {
                    if (line.Contains(node.Key))
                    {   
                        processed = true;
                        // The whole placeholder line is replaced by the fragment's actions,
                        // indented one level shallower than the depth Parser.GetDepth reports for
                        // that line.
                        lines[i] = node.Value.IdentActions(Parser.GetDepth(line) - 1);
                    }
                }
            }

            for (var index = actionsEndLine + 1; index < lines.Count; index++)
            {
                var line = lines[index];
                foreach (var node in _map)
                {
                    if (line.Contains(node.Key)) 
                    {
                        processed = true;
                        // Replace starts from the original line, so if a line holds two keys only
                        // the last substitution survives this pass. Because processed is true, the
                        // next pass replaces the other key.
                        lines[index] = line.Replace(node.Key, node.Value.Map);
                    }
                }
            }
            
            replacedMeta = Parser.JoinLines(lines);
            return processed;
        }
    }
}
