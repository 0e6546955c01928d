/*
 * Builds the next free numbered name from a list of existing names and a base prefix. It takes the
 * highest number already used after the prefix and adds one.
 */
using System;
using System.Globalization;
using System.Linq;

namespace EvveVex.SmartDeployment.Templates.Helpers
{
    public static class NetworkName
    {
        public static string GetNextName(string[] array, string baseName)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }
            if (baseName == null)
            {
                throw new ArgumentException("baseName");
            }

            int maxExisting = 0;
            // The prefix match ignores case, so "network3" counts toward the base "Network".
            var networkNames = array.Where((item) => item.StartsWith(baseName, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (networkNames.Any())
            {
                maxExisting = networkNames.Select(item =>
                {
                    // The suffix is trimmed before parsing. A suffix that is not a plain unsigned
                    // number parses as 0. For example, {"Network1", "network 3", "NetworkX"} with
                    // base "Network" gives 1, 3 and 0.
                    int.TryParse(item.Substring(baseName.Length).Trim(), NumberStyles.None, null, out int chankNumber);
                    return chankNumber;
                }).Max();
            }

            // If nothing matches, maxExisting stays 0 and the result is base + "1". In the example
            // above, the maximum is 3, so the result is "Network4".
            return string.Format("{0}{1}", baseName, ++maxExisting).Trim();
        }
    }
}
