// Stand-in: the actions library's check of a remote file's hash, on the in-memory estate (the
// hash is computed for real).
using System;
using System.Security.Cryptography;
using EvveVex.SmartDeployment.Common.Entity;

namespace EvveVex.SmartDeployment.Actions.Validation
{
    /// <summary>
    /// Whether the file <see cref="Path"/> of ComputerName is there and its MD5 hash is
    /// <see cref="Md5Hash"/> (hex digits; case and hyphens do not matter).
    /// </summary>
    public class FileHashPrerequisite : RemoteAction<RemoteActionResult>
    {
        public string Path { get; set; }

        public string Md5Hash { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            byte[] content;
            lock (machine.Sync)
            {
                if (!machine.FileExists(Path))
                    return new RemoteActionResult { State = ResultState.Failed };
                content = machine.ReadFile(Path);
            }
            var actual = Convert.ToHexString(MD5.HashData(content));
            var expected = (Md5Hash ?? string.Empty).Replace("-", string.Empty);
            return new RemoteActionResult { State = StateOf(actual.Equals(expected, StringComparison.OrdinalIgnoreCase)) };
        }
    }
}
