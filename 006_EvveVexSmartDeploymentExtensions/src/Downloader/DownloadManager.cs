using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using EvveVex.SmartDeployment.Extensions.Properties;

namespace EvveVex.SmartDeployment.Extensions.Downloader
{
    /// <summary>
    /// The installation files that the wizard downloads, from the download server whose address is
    /// AzureBaseUrl, and the downloads of them.
    /// </summary>
    public static class DownloadManager
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        /// <summary>
        /// The address of the folder of the download server that holds the files (the wizard's
        /// AzureBaseUrl setting); the file addresses below are made from it.
        /// </summary>
        public static string AzureBaseUrl { get; set; }

        /// <summary>
        /// How many times a failed transfer or a refused check is tried again before the download
        /// fails (0: never).
        /// </summary>
        public static int RetryCount { get; set; } = 3;

        /// <summary>
        /// The wait before a transfer is tried again.
        /// </summary>
        public static TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(5);

        /// <summary>
        /// How long a request or a read of the incoming data may wait for the server before the
        /// transfer counts as failed.
        /// </summary>
        public static TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(1);

        /// <summary>The storage management provider package.</summary>
        public static string SmpInstallerUrl => FileUrl("EvveVexStorageManagementProvider.msi");

        /// <summary>The host integration kit installer.</summary>
        public static string WikInstallerUrl => FileUrl("EvveVexHostIntegrationKit.msi");

        /// <summary>The EvveVex server installer.</summary>
        public static string HvsanInstallerUrl => FileUrl("EvveVexServerSetup.exe");

        /// <summary>
        /// The components that the EvveVex server installer reads from its own folder; each is saved
        /// there under its file name.
        /// </summary>
        public static IReadOnlyList<string> HvsanComponentsUrls => new[]
        {
            FileUrl("components/EvveVexServerPrerequisites.zip"),
            FileUrl("components/EvveVexServerTools.zip"),
        };

        /// <summary>The installation image of the EvveVex server VMs without a Windows version of their own (desktop experience).</summary>
        public static string HvsanImageUrl => FileUrl("EvveVexServer.iso");

        /// <summary>The installation image on Windows Server 2019 with desktop experience.</summary>
        public static string Hvsan2019ImageUrl => FileUrl("EvveVexServer2019.iso");

        /// <summary>The installation image on Windows Server 2019 Core.</summary>
        public static string Hvsan2019CoreImageUrl => FileUrl("EvveVexServerCore2019.iso");

        /// <summary>The installation image on Windows Server 2022 with desktop experience.</summary>
        public static string Hvsan2022ImageUrl => FileUrl("EvveVexServer2022.iso");

        /// <summary>The installation image on Windows Server 2022 Core.</summary>
        public static string Hvsan2022CoreImageUrl => FileUrl("EvveVexServerCore2022.iso");

        /// <summary>The installation image on Windows Server 2025 with desktop experience.</summary>
        public static string Hvsan2025ImageUrl => FileUrl("EvveVexServer2025.iso");

        /// <summary>The installation image on Windows Server 2025 Core.</summary>
        public static string Hvsan2025CoreImageUrl => FileUrl("EvveVexServerCore2025.iso");

        /// <summary>
        /// Whether the download server answers at AzureBaseUrl (any HTTP answer counts, a folder
        /// address need not be readable); false when it cannot be reached in time.
        /// </summary>
        public static async Task<bool> CheckForStorageConnectionAsync()
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Head, BaseUri());
                using var response = await SendAsync(request, CancellationToken.None);
                return true;
            }
            catch (Exception exception) when (exception is HttpRequestException || exception is OperationCanceledException)
            {
                return false;
            }
        }

        /// <summary>
        /// The download of the file at <paramref name="remoteUrl"/> (an absolute address, or one
        /// relative to AzureBaseUrl) to <paramref name="localPath"/>.
        /// </summary>
        public static IDownloadService Create(string remoteUrl, string localPath)
        {
            if (string.IsNullOrWhiteSpace(remoteUrl))
                throw new ArgumentException("No remote file is given.", nameof(remoteUrl));
            if (string.IsNullOrWhiteSpace(localPath))
                throw new ArgumentException("No local path is given.", nameof(localPath));
            var remote = Uri.TryCreate(remoteUrl, UriKind.Absolute, out var absolute) ? absolute : new Uri(BaseUri(), remoteUrl);
            return new HttpDownloadService(remote, localPath);
        }

        /// <summary>
        /// Sends the request with the shared client, the answer's headers awaited at most Timeout.
        /// </summary>
        internal static async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(Timeout);
            try
            {
                return await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
            {
                throw new HttpRequestException($"{request.RequestUri} did not answer within {Timeout}.");
            }
        }

        private static Uri BaseUri()
        {
            if (string.IsNullOrWhiteSpace(AzureBaseUrl))
                throw new InvalidOperationException(Resources.DownloaderNoBaseUrl);
            return new Uri(AzureBaseUrl.TrimEnd('/') + "/");
        }

        private static string FileUrl(string name)
        {
            return new Uri(BaseUri(), name).AbsoluteUri;
        }
    }
}
