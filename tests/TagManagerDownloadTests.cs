/*
 * Runs the downloader end to end against a local HttpListener, with all files kept in a fresh
 * temporary folder. The listener answers every request with the same JSON body, whose
 * containerVersionId is 7, using whatever status code the test has set. The tests cover three
 * cases: two service runs cause only one fetch, an HTTP failure throws and stores nothing, and a
 * missing or broken local container makes the task due at once. Dispose closes the listener and
 * deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using OfficeSuite.Settings;
using OfficeSuite.TagManager.MsTagManager.Fetch;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Telemetry;
using QuareFen.TagManagerDownloader.Service.Settings;
using QuareFen.Windows.Timing;
using Xunit;

namespace QuareFen.TagManagerDownloader.Service.Tests;
public sealed class TagManagerDownloadTests : ITelemetry, IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    private readonly HttpListener listener = new HttpListener();
    private readonly List<string> requests = new List<string>();
    private readonly List<Exception> sentExceptions = new List<Exception>();
    private readonly ILogger logger = new ConsoleLogger();
    private readonly DownloaderConfiguration configuration;
    private HttpStatusCode statusCode = HttpStatusCode.OK;

    public TagManagerDownloadTests()
    {
        // Binding to port 0 makes the OS pick a free port. It is released at once so the
        // HttpListener can claim that number.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var url = $"http://localhost:{((IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        this.configuration = new DownloaderConfiguration(url, "GTM-1", Path.Combine(this.folder, "GTM-1.json"), 60);
        this.listener.Prefixes.Add(url);
        this.listener.Start();
        // Serve is started without being awaited and keeps answering requests in the background
        // until the listener is closed.
        _ = Serve();
    }

    private string SettingsFile => Path.Combine(this.folder, "settings.json");

    [Fact]
    public void Run_FetchesTheContainerOnceAndStoresTheCheckTime()
    {
        var started = DateTime.UtcNow;
        RunService();

        Assert.Equal(7, new JsonTagManagerLoader().Load(this.configuration.JsonFileName).ContainerVersionId);
        Assert.InRange(new SharedSettingsFileRepository(SettingsFile).Read<ITagManagerSettings>().LastCheckTimeUtc, started, DateTime.UtcNow);

        // This second run must not reach the server, because the assertion below expects exactly
        // one recorded request.
        RunService();

        Assert.Equal(new[] { "/GTM-1.json?containerVersionId=-1" }, this.requests);
    }

    [Fact]
    public async Task ExecuteAsync_OnAnHttpFailure_ThrowsAndStoresNothing()
    {
        // A 404 response still carries the JSON body, so the exception can only come from the
        // status code.
        this.statusCode = HttpStatusCode.NotFound;

        await Assert.ThrowsAsync<HttpRequestException>(() => CreateTask().ExecuteAsync(CancellationToken.None));

        Assert.False(File.Exists(SettingsFile));
        Assert.False(File.Exists(this.configuration.JsonFileName));
        // The failure reaches the caller and is not passed to SendException.
        Assert.Empty(this.sentExceptions);
    }

    [Fact]
    public void GetLastRunDateTime_WithoutAValidLocalContainer_IsDueAtOnce()
    {
        var task = CreateTask();
        // A recent check time is stored, yet the task still reports DateTime.MinValue when no
        // container file exists.
        new TagManagerSettingsStorage(new SharedSettingsFileRepository(SettingsFile)).SetLastCheckTime();

        Assert.Equal(DateTime.MinValue, task.GetLastRunDateTime());

        // A container file with malformed JSON counts the same as a missing one.
        File.WriteAllText(this.configuration.JsonFileName, "{ broken");

        Assert.Equal(DateTime.MinValue, task.GetLastRunDateTime());
    }

    /// <summary>
    /// The test class itself serves as the telemetry sink, so tests can inspect which exceptions
    /// were reported.
    /// </summary>
    void ITelemetry.SendException(string message, Exception exception)
    {
        this.sentExceptions.Add(exception);
    }

    public void Dispose()
    {
        this.listener.Close();
        Directory.Delete(this.folder, true);
    }

    private TagManagerDownloadTask CreateTask() => new TagManagerDownloadTask(
        this.configuration,
        this.logger,
        this,
        new TagManagerSettingsStorage(new SharedSettingsFileRepository(SettingsFile)),
        new JsonTagManagerLoader(),
        new HttpTagManagerFileDownloader(this.configuration, new HttpClient(), new ServiceTagManagerLogger(this.logger)));

    private void RunService()
    {
        // The token is cancelled after three seconds, which gives each service run a bounded
        // lifetime.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        new TagManagerDownloaderService(this.logger, new TimerTaskService<TagManagerDownloadTask>(CreateTask(), this.logger))
            .Run(cancellation.Token);
    }

    private async Task Serve()
    {
        while (this.listener.IsListening)
        {
            var context = await this.listener.GetContextAsync();
            // Path and query are recorded so the first test can check both how many requests
            // arrived and what they asked for.
            this.requests.Add(context.Request.Url.PathAndQuery);
            context.Response.StatusCode = (int)this.statusCode;
            // The body is written before Close, whatever the status code is.
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("{\"containerVersionId\": 7}"));
            context.Response.Close();
        }
    }
}
