using System;
using System.Threading.Tasks;

namespace EvveVex.SmartDeployment.Extensions.Downloader
{
    /// <summary>
    /// The download of one remote file to one local path (DownloadManager.Create makes one).
    /// </summary>
    public interface IDownloadService
    {
        /// <summary>
        /// Raised while the file comes in.
        /// </summary>
        event Action<DownloadProgress> ProgressChanged;

        /// <summary>
        /// Raised when DownloadFileAsync ends: with null when the file is in place, else with the
        /// failure (which DownloadFileAsync throws too).
        /// </summary>
        event Action<Exception> DownloadFileCompleted;

        /// <summary>
        /// Whether the remote file differs from the local one (or there is no local one), so it has
        /// to be downloaded.
        /// </summary>
        Task<bool> IsNewFileAsync();

        /// <summary>
        /// The size of the remote file in bytes; 0 when the server does not tell it.
        /// </summary>
        Task<long> GetFileSizeAsync();

        /// <summary>
        /// Downloads the file, retrying a failed transfer, checks it and puts it at the local path.
        /// </summary>
        Task DownloadFileAsync();

        /// <summary>
        /// Stops a running download; DownloadFileAsync then ends with an OperationCanceledException.
        /// </summary>
        void Cancel();
    }
}
