/*
 * Decides whether the local copy is stale and, when asked, fetches the remote file, checks it and
 * moves it into place. The server's HEAD answer is fetched once and cached in _remoteFile, so the
 * staleness test, the size query and the transfer all use the same headers. The HEAD request and
 * each whole transfer both go through WithRetriesAsync, which retries only the failures that
 * IsWorthRetrying accepts. One CancellationTokenSource is shared by every request, read, write and
 * retry wait, so Cancel stops whichever one is running.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using EvveVex.SmartDeployment.Extensions.Properties;

namespace EvveVex.SmartDeployment.Extensions.Downloader
{
    /// <summary>
    /// The download of one file over HTTP. What the server says of the file (size, time of its last
    /// change, MD5 digest) is read once with a HEAD request. A transfer that fails on the way (no
    /// answer, a server error, a broken or stalled connection) or whose file fails its check (size
    /// and, when the server gives one, Content-MD5) is tried again DownloadManager.RetryCount times.
    /// The file comes in beside the local path as ".part" and takes the local path only when it
    /// passed its check.
    /// </summary>
    internal class HttpDownloadService : IDownloadService
    {
        private readonly Uri _remote;
        private readonly string _localPath;
        /// <summary>
        /// Created once and never reset, so after Cancel every later call on this instance sees a
        /// cancelled token.
        /// </summary>
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        /// <summary>
        /// Stays null until a HEAD request succeeds, so a failed HEAD is sent again on the next
        /// call.
        /// </summary>
        private RemoteFile _remoteFile;

        /// <summary>
        /// The download of <paramref name="remote"/> to <paramref name="localPath"/>.
        /// </summary>
        public HttpDownloadService(Uri remote, string localPath)
        {
            _remote = remote;
            // Resolved against the current directory at construction; later changes to that
            // directory have no effect.
            _localPath = Path.GetFullPath(localPath);
        }

        /// <inheritdoc />
        public event Action<DownloadProgress> ProgressChanged;

        /// <inheritdoc />
        public event Action<Exception> DownloadFileCompleted;

        /// <inheritdoc />
        public async Task<bool> IsNewFileAsync()
        {
            if (!File.Exists(_localPath))
                return true;
            var remote = await GetRemoteFileAsync();
            var local = new FileInfo(_localPath);
            // A size mismatch is decisive and needs no hashing; for example, server 1000 bytes and
            // local 998 bytes gives true.
            if (remote.Size.HasValue && remote.Size.Value != local.Length)
                return true;
            // When the server gives an MD5, it alone decides, and the time check below is skipped.
            if (remote.Md5 != null)
                return !remote.Md5.AsSpan().SequenceEqual(ComputeMd5(_localPath));
            // TransferAsync stamps the file with the server's time, so a fresh download compares
            // equal here, not newer. With neither MD5 nor time, equal sizes mean false.
            return remote.LastModified.HasValue && remote.LastModified.Value.UtcDateTime > local.LastWriteTimeUtc;
        }

        /// <inheritdoc />
        public async Task<long> GetFileSizeAsync()
        {
            // 0 also covers a HEAD answer with no Content-Length.
            return (await GetRemoteFileAsync()).Size ?? 0;
        }

        /// <inheritdoc />
        public async Task DownloadFileAsync()
        {
            Exception failure = null;
            try
            {
                var remote = await GetRemoteFileAsync();
                // TransferAsync returns a bool only to fit WithRetriesAsync's Func<Task<T>>; the
                // value is discarded.
                await WithRetriesAsync(() => TransferAsync(remote));
            }
            catch (Exception exception)
            {
                failure = exception;
            }
            // Handlers get the failure, including a cancellation, before it propagates to the
            // awaiting caller.
            DownloadFileCompleted?.Invoke(failure);
            if (failure != null)
                throw failure;
        }

        /// <inheritdoc />
        public void Cancel()
        {
            _cancellation.Cancel();
        }

        private async Task<RemoteFile> GetRemoteFileAsync()
        {
            if (_remoteFile == null)
            {
                _remoteFile = await WithRetriesAsync(async () =>
                {
                    using var request = new HttpRequestMessage(HttpMethod.Head, _remote);
                    using var response = await DownloadManager.SendAsync(request, _cancellation.Token);
                    response.EnsureSuccessStatusCode();
                    return new RemoteFile(response);
                });
            }
            return _remoteFile;
        }

        private async Task<bool> TransferAsync(RemoteFile remote)
        {
            // For example, C:\d\a.iso is written first as C:\d\a.iso.part.
            var partPath = _localPath + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(_localPath));
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, _remote))
                using (var response = await DownloadManager.SendAsync(request, _cancellation.Token))
                {
                    response.EnsureSuccessStatusCode();
                    // Prefers the GET's length, then the HEAD's length. A total of 0 means
                    // unknown, which turns off percent progress.
                    var total = response.Content.Headers.ContentLength ?? remote.Size ?? 0;
                    await using var input = await response.Content.ReadAsStreamAsync(_cancellation.Token);
                    // FileMode.Create truncates anything left from an earlier try.
                    await using var output = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None);
                    // The streams are disposed at the end of this block, so the file is closed
                    // before Verify reads it and before Move.
                    await CopyAsync(input, output, total);
                }
                Verify(partPath, remote);
                File.Move(partPath, _localPath, true);
                if (remote.LastModified.HasValue)
                    File.SetLastWriteTimeUtc(_localPath, remote.LastModified.Value.UtcDateTime);
                return true;
            }
            finally
            {
                // Runs on every failure, including a failed check, so each retry starts clean.
                // After a successful Move the file is already gone.
                if (File.Exists(partPath))
                    File.Delete(partPath);
            }
        }

        private async Task CopyAsync(Stream input, Stream output, long total)
        {
            var buffer = new byte[81920];
            long received = 0;
            // Set to -1 so the first read reports even at 0%.
            var reported = -1;
            while (true)
            {
                int read;
                // Made per read, so the timeout limits the gap between chunks, not the whole
                // download.
                using (var stall = CancellationTokenSource.CreateLinkedTokenSource(_cancellation.Token))
                {
                    stall.CancelAfter(DownloadManager.Timeout);
                    try
                    {
                        read = await input.ReadAsync(buffer, stall.Token);
                    }
                    catch (OperationCanceledException) when (!_cancellation.IsCancellationRequested)
                    {
                        throw new IOException($"{_remote} sent nothing within {DownloadManager.Timeout}.");
                    }
                }
                if (read == 0)
                    break;
                await output.WriteAsync(buffer.AsMemory(0, read), _cancellation.Token);
                received += read;
                // Reported at each whole percent (at each read when the size is unknown).
                var percent = total > 0 ? (int)(100 * received / total) : 0;
                if (total <= 0 || percent != reported)
                {
                    reported = percent;
                    ProgressChanged?.Invoke(new DownloadProgress { Progress = total > 0 ? 100.0 * received / total : 0, BytesReceived = received, TotalBytesToReceive = total });
                }
            }
        }

        private void Verify(string partPath, RemoteFile remote)
        {
            // The cheap length check runs before hashing the whole file.
            var length = new FileInfo(partPath).Length;
            if (remote.Size.HasValue && remote.Size.Value != length)
                throw new InvalidDataException(string.Format(Resources.DownloaderVerificationFailed, _remote, $"{length} bytes received of {remote.Size.Value}."));
            if (remote.Md5 != null && !remote.Md5.AsSpan().SequenceEqual(ComputeMd5(partPath)))
                throw new InvalidDataException(string.Format(Resources.DownloaderVerificationFailed, _remote, "its MD5 digest differs from the server's."));
        }

        private async Task<T> WithRetriesAsync<T>(Func<Task<T>> attempt)
        {
            // There are at most RetryCount + 1 attempts. With RetryCount 3, failures at tries 0 to
            // 2 are caught, and the fourth failure escapes.
            for (var tries = 0; ; tries++)
            {
                try
                {
                    return await attempt();
                }
                catch (Exception exception) when (tries < DownloadManager.RetryCount && IsWorthRetrying(exception) && !_cancellation.IsCancellationRequested)
                {
                    // Cancel during the wait ends the wait with an OperationCanceledException.
                    await Task.Delay(DownloadManager.RetryDelay, _cancellation.Token);
                }
            }
        }

        /// <summary>
        /// A failure that another try may not meet: no answer, a server error, a broken transfer or
        /// a file that failed its check. A refusal of the request (a missing file, no access) is not.
        /// </summary>
        private static bool IsWorthRetrying(Exception exception)
        {
            if (exception is HttpRequestException httpException)
            {
                var status = httpException.StatusCode;
                // A null status means no response arrived. 404 and 403 are not retried; 408, 429
                // and any 5xx are.
                return status == null || (int)status >= 500 || status == HttpStatusCode.RequestTimeout || status == HttpStatusCode.TooManyRequests;
            }
            // This covers the stall IOException from CopyAsync and the InvalidDataException from
            // Verify.
            return exception is IOException || exception is InvalidDataException;
        }

        private static byte[] ComputeMd5(string path)
        {
            using var stream = File.OpenRead(path);
            return MD5.HashData(stream);
        }

        /// <summary>
        /// What the server says of the file.
        /// </summary>
        private class RemoteFile
        {
            public RemoteFile(HttpResponseMessage response)
            {
                // Each of these is null when the server omits the header.
                Size = response.Content.Headers.ContentLength;
                LastModified = response.Content.Headers.LastModified;
                Md5 = response.Content.Headers.ContentMD5;
            }

            public long? Size { get; }

            public DateTimeOffset? LastModified { get; }

            public byte[] Md5 { get; }
        }
    }
}
