using System.Linq;

namespace EvveVex.SmartDeployment.Templates.Fragments
{
    /// <summary>
    /// Entry point for expanding fragment placeholders; all callers share one processor whose
    /// fragment table is built once on first use.
    /// </summary>
    public static class Fragment
    {
        private static FragmentProcessor _processor = new FragmentProcessor();

        /// <summary>
        /// <param name="meta"> A template based on a main meta.</param>
        /// </summary>
        /// <returns> Return meta with replaced fragments. </returns>
        public static string Process(string meta) => _processor.Process(meta);

        /// <summary>
        /// <param name="metas"> Templates based on a main meta.</param>
        /// </summary>
        /// <returns> Return meta with replaced fragments. </returns>
        public static string[] ApplyFragments(string[] metas) => metas.Select(meta => Process(meta)).ToArray();
    }
}
