using System.Collections.Generic;
using System.Linq;

namespace EvveVex.SmartDeployment.Engine.Common
{
    /// <summary>
    /// Line helpers for the meta text: lines are split on '\n' (a '\r' before it is dropped) and
    /// every line is kept, the empty one after a final newline too, so JoinLines gives back the
    /// text that GetLines was given.
    /// </summary>
    public static class Parser
    {
        public const char Indent = '\t';

        public static List<string> GetLines(string text)
        {
            return (text ?? string.Empty).Replace("\r\n", "\n").Split('\n').ToList();
        }

        public static string JoinLines(IEnumerable<string> lines)
        {
            return string.Join("\n", lines);
        }

        /// <summary>
        /// The depth of a line is the number of tabs it starts with.
        /// </summary>
        public static int GetDepth(string line)
        {
            var depth = 0;
            while (depth < line.Length && line[depth] == Indent)
                depth++;
            return depth;
        }
    }
}
