// Stand-in: the trial appliance (TIN) scripts that the actions library carries, extracted for
// real into a folder beside this program, from where the provisioning actions run them.
using System;
using System.IO;
using System.Linq;
using EvveVex.SmartDeployment.Common.Entity;

namespace EvveVex.SmartDeployment.Actions.TIN
{
    /// <summary>
    /// Writes the TIN provisioning scripts (PowerShell for the Windows guests, shell for the Linux
    /// one) into <see cref="ScriptsFolder"/>, replacing the copies there.
    /// </summary>
    public class ExtractScriptsAction
    {
        private const string ResourcePrefix = "TinScripts.";

        /// <summary>The folder the scripts go to: TinScripts beside this program.</summary>
        public static string ScriptsFolder => Path.Combine(Path.GetDirectoryName(typeof(ExtractScriptsAction).Assembly.Location) ?? string.Empty, "TinScripts");

        public ActionResult Execute()
        {
            var assembly = typeof(ExtractScriptsAction).Assembly;
            var names = assembly.GetManifestResourceNames().Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal)).ToArray();
            Directory.CreateDirectory(ScriptsFolder);
            foreach (var name in names)
            {
                using (var source = assembly.GetManifestResourceStream(name))
                using (var target = File.Create(Path.Combine(ScriptsFolder, name.Substring(ResourcePrefix.Length))))
                {
                    source.CopyTo(target);
                }
            }
            return new ActionResult { State = names.Length > 0 ? ResultState.Success : ResultState.Failed };
        }
    }
}
