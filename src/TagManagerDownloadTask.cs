/*
 * Timer task that downloads the tag manager configuration and stamps the last check time after a
 * successful download. It passes the container version id read from the local JSON file, or -1
 * when the file is missing or unreadable. The run interval comes from the configuration's
 * RecheckTimeInMinutes and the poll interval is a fixed ten minutes. The last run time is read
 * from shared settings.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Telemetry;
using QuareFen.Windows.Timing;
using OfficeSuite.TagManager.MsTagManager.Fetch;

namespace QuareFen.TagManagerDownloader.Service;
public class TagManagerDownloadTask : ITimerTask
{
    private readonly DownloaderConfiguration config;
    private readonly TimeSpan recheckTime;
    private readonly TimeSpan pollInterval = TimeSpan.FromMinutes(10);
    private readonly ILogger logger;
    private readonly ITelemetry telemetry;
    private readonly ITagManagerSettingsStorage tagManagerSettingsStorage;
    private readonly ITagManagerLoader loader;
    private readonly ITagManagerFileDownloader configDownloader;

    public TagManagerDownloadTask(DownloaderConfiguration config, ILogger logger, ITelemetry telemetry, ITagManagerSettingsStorage tagManagerSettingsStorage, ITagManagerLoader loader, ITagManagerFileDownloader configDownloader)
    {
        this.config = config;
        this.recheckTime = TimeSpan.FromMinutes(config.RecheckTimeInMinutes);
        this.logger = logger;
        this.telemetry = telemetry;
        this.tagManagerSettingsStorage = tagManagerSettingsStorage;
        this.loader = loader;
        this.configDownloader = configDownloader;
    }

    public TimeSpan GetRunInterval()
    {
        return recheckTime;
    }

    public DateTime GetLastRunDateTime()
    {
        // force update if not containerVersion obtained
        if (GetContainerVersionId() <= 0L)
        {
            // GetContainerVersionId yields -1 for a missing or unreadable file. Those cases and a
            // stored id of zero all report DateTime.MinValue instead of the stored check time.
            return DateTime.MinValue;
        }
        else
        {
            return tagManagerSettingsStorage.GetLastCheckTime();
        }
    }

    public bool CanExecute()
    {
        return true;
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        logger.LogInfo($"{nameof(TagManagerDownloadTask)}: Executing....");

        var containerVersionId = GetContainerVersionId();
        try
        {
            await configDownloader.Download(containerVersionId, cancellationToken);
            // The time is stamped only after Download completes, so a failed or cancelled run
            // leaves the previous check time in place.
            tagManagerSettingsStorage.SetLastCheckTime();

        }
        catch (HttpRequestException ex)
        {
            // Network failures are logged but not sent as telemetry. Every branch rethrows, so the
            // caller still sees the failure.
            logger.LogInfo("TagManager download failed: ", ex);
            throw;
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through without being logged.
            throw;
        }
        catch (Exception ex)
        {
            logger.LogInfo("TagManager download failed: ", ex);
            // Log exceptions that are not API fetch related
            telemetry.SendException("TagManager download failed: ", ex);
            throw;
        }
    }

    public TimeSpan PollInterval => pollInterval;

    private long GetContainerVersionId()
    {
        var fileName = config.JsonFileName;
        if (File.Exists(fileName))
        {
            try
            {
                // A load failure is logged and falls through to -1, so a corrupt file is treated
                // like a missing one.
                return loader.Load(fileName).ContainerVersionId;

            }
            catch (Exception ex)
            {
                logger.LogError("Failed to load tag manager config", ex);
            }
        }

        return -1L;
    }
}
