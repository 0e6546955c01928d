/*
 * Tests the downloader against a local HTTP server that serves one fixed byte pattern with a
 * Content-MD5 header. The cases are a normal download with progress and completion events, a retry
 * after a transfer broken off halfway, and a refusal when the MD5 check fails. Download settings
 * are static on DownloadManager, so the constructor sets short retries and timeouts, and each test
 * points the base URL at its own server. Each test writes into its own temporary folder, which
 * Dispose removes with its contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using EvveVex.SmartDeployment.Extensions.Downloader;
using Xunit;

namespace EvveVex.SmartDeployment.Tests.Extensions
{
    public class DownloadManagerTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "evvevex-download-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// 300,000 bytes of i × 7 mod 251, for example 29 at i = 40, so a misplaced chunk would
        /// change the bytes.
        /// </summary>
        private readonly byte[] _content = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7 % 251)).ToArray();

        public DownloadManagerTests()
        {
            // With 2 retries a download makes up to 3 GET requests, as
            // RefusesAFileThatFailsItsCheck counts.
            DownloadManager.RetryCount = 2;
            DownloadManager.RetryDelay = TimeSpan.FromMilliseconds(10);
            DownloadManager.Timeout = TimeSpan.FromSeconds(10);
        }

        public void Dispose()
        {
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, true);
        }

        [Fact(Timeout = 30000)]
        public async Task DownloadsAFileFromTheBaseUrlWithItsProgress()
        {
            // The MD5 matches the content, so the check passes.
            using var server = new FileServer(_content, MD5.HashData(_content));
            DownloadManager.AzureBaseUrl = server.BaseUrl;
            var path = Path.Combine(_folder, "smp.msi");
            var progress = new List<DownloadProgress>();
            var completions = new List<Exception>();

            var download = DownloadManager.Create(DownloadManager.SmpInstallerUrl, path);
            download.ProgressChanged += progress.Add;
            download.DownloadFileCompleted += completions.Add;

            Assert.True(await DownloadManager.CheckForStorageConnectionAsync());
            Assert.True(await download.IsNewFileAsync());
            Assert.Equal(_content.Length, await download.GetFileSizeAsync());
            await download.DownloadFileAsync();

            Assert.Equal(_content, File.ReadAllBytes(path));
            // The completion event fires once with a null exception, meaning success.
            Assert.Equal(new Exception[] { null }, completions);
            Assert.True(progress.Count > 1);
            // Sorting the byte counts must give the same sequence, so progress never goes
            // backwards.
            Assert.Equal(progress.Select(p => p.BytesReceived).OrderBy(b => b), progress.Select(p => p.BytesReceived));
            Assert.Equal(100, progress.Last().Progress);
            Assert.Equal(_content.Length, progress.Last().BytesReceived);
            Assert.Equal(_content.Length, progress.Last().TotalBytesToReceive);
            // The installer constant resolves to this file name under the base URL.
            Assert.EndsWith("/EvveVexStorageManagementProvider.msi", server.Requests.Last());
            // A second download object for the file already written does not report a new file.
            Assert.False(await DownloadManager.Create(DownloadManager.SmpInstallerUrl, path).IsNewFileAsync());
        }

        [Fact(Timeout = 30000)]
        public async Task RetriesATransferThatBrokeOff()
        {
            // The first GET sends half the file and breaks off, and the second sends all of it.
            using var server = new FileServer(_content, MD5.HashData(_content)) { BrokenTransfers = 1 };
            DownloadManager.AzureBaseUrl = server.BaseUrl;
            var path = Path.Combine(_folder, "server.exe");

            await DownloadManager.Create(DownloadManager.HvsanInstallerUrl, path).DownloadFileAsync();

            Assert.Equal(_content, File.ReadAllBytes(path));
            // Exactly two GETs were made, one retry, and the file still came out whole.
            Assert.Equal(2, server.Requests.Count(r => r.StartsWith("GET ")));
        }

        [Fact(Timeout = 30000)]
        public async Task RefusesAFileThatFailsItsCheck()
        {
            // The header holds the MD5 of other bytes, so every complete transfer fails the check.
            using var server = new FileServer(_content, MD5.HashData(new byte[] { 1, 2, 3 }));
            DownloadManager.AzureBaseUrl = server.BaseUrl;
            var path = Path.Combine(_folder, "image.vhdx");
            var completions = new List<Exception>();
            var download = DownloadManager.Create(DownloadManager.Hvsan2025ImageUrl, path);
            download.DownloadFileCompleted += completions.Add;

            // The exception thrown is the same object passed to the completion event, so callers
            // get one error either way.
            var refusal = await Assert.ThrowsAsync<InvalidDataException>(download.DownloadFileAsync);

            Assert.Same(refusal, Assert.Single(completions));
            // One attempt plus two retries gives three GETs before giving up.
            Assert.Equal(DownloadManager.RetryCount + 1, server.Requests.Count(r => r.StartsWith("GET ")));
            Assert.False(File.Exists(path));
            // No partial or temporary file is left in the folder.
            Assert.Empty(Directory.GetFiles(_folder));
        }

        /// <summary>
        /// A download server on 127.0.0.1 that serves one file under any name, with its Content-MD5;
        /// the first BrokenTransfers GETs send half of it and break off.
        /// </summary>
        internal sealed class FileServer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private readonly byte[] _content;
            private readonly byte[] _md5;

            public FileServer(byte[] content, byte[] md5)
            {
                _content = content;
                _md5 = md5;
                // Binding to port 0 makes the system pick a free port, which is read and released
                // for HttpListener to use.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                BaseUrl = $"http://127.0.0.1:{port}/media";
                // The listener takes the whole port while BaseUrl adds "/media", so any request
                // path is answered with the same file.
                _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                _listener.Start();
                // The loop runs in the background for the life of the server.
                _ = Task.Run(ServeAsync);
            }

            public string BaseUrl { get; }

            public int BrokenTransfers { get; set; }

            public List<string> Requests { get; } = new List<string>();

            public void Dispose()
            {
                // Closing the listener makes the pending GetContextAsync throw, and the loop then
                // returns.
                _listener.Close();
            }

            private async Task ServeAsync()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    var request = context.Request;
                    var response = context.Response;
                    // Requests are recorded from the background loop, so adding to the list is
                    // done under a lock.
                    lock (Requests)
                        Requests.Add(request.HttpMethod + " " + request.Url.AbsolutePath);
                    // The headers are set before the HEAD branch, so a HEAD request gets the size,
                    // MD5 and Last-Modified without a body.
                    response.ContentLength64 = _content.Length;
                    response.Headers.Add("Content-MD5", Convert.ToBase64String(_md5));
                    // A fixed Last-Modified gives every request the same date.
                    response.Headers.Add("Last-Modified", new DateTime(2025, 3, 1, 0, 0, 0, DateTimeKind.Utc).ToString("R"));
                    if (request.HttpMethod == "HEAD")
                    {
                        response.Close();
                    }
                    else if (BrokenTransfers > 0)
                    {
                        BrokenTransfers--;
                        // Half of 300,000 is 150,000 bytes. Abort then drops the connection, so
                        // the body ends short of the stated length.
                        await response.OutputStream.WriteAsync(_content.AsMemory(0, _content.Length / 2));
                        await response.OutputStream.FlushAsync();
                        response.Abort();
                    }
                    else
                    {
                        await response.OutputStream.WriteAsync(_content);
                        response.Close();
                    }
                }
            }
        }
    }
}
