using System;

namespace EvveVex.Integrations.Common.Core
{
    /// <summary>
    /// Reaches files of a remote machine through its administrative shares.
    /// </summary>
    public static class UriExtensions
    {
        /// <summary>
        /// The path of a local file of the host as seen through the host's administrative share of
        /// its drive: "C:\Program Files\x.config" on host "srv" gives \\srv\C$\Program Files\x.config.
        /// Throws ArgumentException for a URI that is not a local path with a drive letter.
        /// </summary>
        public static Uri ToAdminShare(this Uri localPath, string host)
        {
            if (localPath == null)
                throw new ArgumentNullException(nameof(localPath));
            if (string.IsNullOrWhiteSpace(host))
                throw new ArgumentException("No host is given.", nameof(host));
            var path = localPath.IsFile ? localPath.LocalPath : null;
            if (path == null || path.Length < 2 || !char.IsLetter(path[0]) || path[1] != ':')
                throw new ArgumentException($"'{localPath}' is not a local path with a drive letter.", nameof(localPath));
            var rest = path.Substring(2).Replace('/', '\\').TrimStart('\\');
            return new Uri($@"\\{host}\{char.ToUpperInvariant(path[0])}$\{rest}");
        }
    }
}
