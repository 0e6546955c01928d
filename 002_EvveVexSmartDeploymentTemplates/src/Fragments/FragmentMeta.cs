/*
 * Parses one fragment resource into its action lines and its step-action map text, which
 * FragmentProcessor inserts in place of placeholders.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model;

namespace EvveVex.SmartDeployment.Templates.Fragments
{
    internal class FragmentMeta
    {
        public readonly List<string> Actions;
        public readonly string Map;

        public FragmentMeta(string meta)
        {
            var template = new FragmentProcessorTemplate();
            template.LoadFromMeta(meta);
            
            var builder = new StringBuilder();
            template.Actions.StoreContainer(builder);
            var actions = Parser.GetLines(builder.ToString());
            // Drops the first line and the last two lines; with fewer than three lines, GetRange
            // throws.
            Actions = actions.GetRange(1, actions.Count - 3);
            
            builder.Clear();
            template.StepActionMap.StoreContainer(builder);
            // Keeps only the second map line, wrapped in parentheses.
            Map = "(" + Parser.GetLines(builder.ToString())[1] + ")";
        }

        public string IdentActions(int ident) => Parser.JoinLines(Actions.Select(line => new string('\t', ident) + line));
    }
}
