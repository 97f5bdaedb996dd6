// Stand-in for the maker's tag manager library: the container format, its loader and proxy, and the
// HTTP downloader that keeps a local copy of the container.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using OfficeSuite.TagManager.MsTagManager.Types;

namespace OfficeSuite.TagManager.MsTagManager
{
    public interface ITagManagerLogger
    {
        void LogDebug(string message);

        void LogError(string message, Exception exception);

        void LogInfo(string message);

        void LogInfo(string message, Exception exception);
    }
}

namespace OfficeSuite.TagManager.MsTagManager.Types
{
    /// <summary>
    /// The container: {"containerVersionId": 7, "variables": {"NAME": "true"}, "dataLayer": {"permile": "250"}}.
    /// </summary>
    public sealed class TagManagerConfig
    {
        public long ContainerVersionId { get; set; }

        public Dictionary<string, string> Variables { get; set; } = new Dictionary<string, string>();

        public Dictionary<string, string> DataLayer { get; set; } = new Dictionary<string, string>();
    }

    public interface ITagManagerProxy
    {
        bool TryGetBool(string name, out bool value);

        IEnumerable<KeyValuePair<string, string>> GetDataLayerVariables();
    }

    public sealed class TagManagerProxy : ITagManagerProxy
    {
        private readonly TagManagerConfig config;

        public TagManagerProxy(TagManagerConfig config)
        {
            this.config = config;
        }

        /// <summary>
        /// True only for a variable that is present and parses as a bool.
        /// </summary>
        public bool TryGetBool(string name, out bool value)
        {
            value = false;
            return this.config.Variables.TryGetValue(name, out var text) && bool.TryParse(text, out value);
        }

        public IEnumerable<KeyValuePair<string, string>> GetDataLayerVariables() => this.config.DataLayer;
    }
}

namespace OfficeSuite.TagManager.MsTagManager.Fetch
{
    public sealed record DownloaderConfiguration(string Url, string ContainerId, string JsonFileName, int RecheckTimeInMinutes);

    public interface ITagManagerSettingsStorage
    {
        DateTime GetLastCheckTime();

        void SetLastCheckTime();
    }

    public interface ITagManagerLoader
    {
        TagManagerConfig Load(string fileName);
    }

    public interface ITagManagerFileDownloader
    {
        Task Download(long containerVersionId, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Reads the container file; a missing or broken file throws.
    /// </summary>
    public sealed class JsonTagManagerLoader : ITagManagerLoader
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        public TagManagerConfig Load(string fileName)
        {
            return JsonSerializer.Deserialize<TagManagerConfig>(File.ReadAllText(fileName), Options);
        }
    }

    /// <summary>
    /// Fetches {Url}{ContainerId}.json with the local version; 304 keeps the local file, another
    /// failure throws HttpRequestException, and a new container is written beside the local file and
    /// renamed onto it.
    /// </summary>
    public sealed class HttpTagManagerFileDownloader : ITagManagerFileDownloader
    {
        private readonly DownloaderConfiguration configuration;
        private readonly HttpClient httpClient;
        private readonly ITagManagerLogger logger;

        public HttpTagManagerFileDownloader(DownloaderConfiguration configuration, HttpClient httpClient, ITagManagerLogger logger)
        {
            this.configuration = configuration;
            this.httpClient = httpClient;
            this.logger = logger;
        }

        public async Task Download(long containerVersionId, CancellationToken cancellationToken)
        {
            var url = $"{this.configuration.Url}{this.configuration.ContainerId}.json?containerVersionId={containerVersionId}";
            this.logger.LogInfo($"Downloading the tag manager container from {url}");

            using var response = await this.httpClient.GetAsync(url, cancellationToken);
            if (response.StatusCode == HttpStatusCode.NotModified)
            {
                this.logger.LogInfo($"The tag manager container {containerVersionId} is up to date.");
                return;
            }

            response.EnsureSuccessStatusCode();

            var fileName = Path.GetFullPath(this.configuration.JsonFileName);
            var temporaryFileName = fileName + ".tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            await File.WriteAllBytesAsync(temporaryFileName, await response.Content.ReadAsByteArrayAsync(cancellationToken), cancellationToken);
            File.Move(temporaryFileName, fileName, true);
            this.logger.LogInfo($"The tag manager container is saved to {fileName}.");
        }
    }
}
