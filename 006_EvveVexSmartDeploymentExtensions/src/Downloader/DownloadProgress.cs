namespace EvveVex.SmartDeployment.Extensions.Downloader
{
    /// <summary>
    /// How far the download of one file has come.
    /// </summary>
    public class DownloadProgress
    {
        /// <summary>
        /// The part received, in percent (0 to 100); 0 while the size is not known.
        /// </summary>
        public double Progress { get; set; }

        /// <summary>
        /// The bytes received so far.
        /// </summary>
        public long BytesReceived { get; set; }

        /// <summary>
        /// The size of the file in bytes; 0 when the server does not tell it.
        /// </summary>
        public long TotalBytesToReceive { get; set; }
    }
}
