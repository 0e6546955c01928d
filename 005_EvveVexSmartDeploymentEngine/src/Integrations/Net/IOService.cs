using System;
using System.IO;
using System.Security.Cryptography;

namespace EvveVex.Integrations.Common.Net
{
    /// <summary>
    /// Work on local files that the deployments hand to remote machines.
    /// </summary>
    public static class IOService
    {
        /// <summary>
        /// The MD5 hash of the file's content as 32 upper-case hexadecimal digits; a missing file
        /// throws FileNotFoundException.
        /// </summary>
        public static string GetMd5Cheksum(string path)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
            {
                return Convert.ToHexString(md5.ComputeHash(stream));
            }
        }
    }
}
