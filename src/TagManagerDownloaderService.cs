/*
 * Hosts the download timer as a service. Run blocks the calling thread until the timer service's
 * RunAsync completes and logs before and after. If RunAsync throws, the exception comes out of Run
 * and the finished message is not logged.
 */
using System.Threading;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Services;
using QuareFen.Windows.Timing;

namespace QuareFen.TagManagerDownloader.Service;
public class TagManagerDownloaderService : IService
{
    private readonly ILogger logger;
    private readonly TimerTaskService<TagManagerDownloadTask> timerService;

    public TagManagerDownloaderService(ILogger logger, TimerTaskService<TagManagerDownloadTask> timerService)
    {
        this.logger = logger;
        this.timerService = timerService;
    }

    public void Dispose()
    {
    }

    public void Run(CancellationToken cancellationToken)
    {
        logger.LogInfo($"{nameof(TagManagerDownloaderService)}: Running...");

        timerService.RunAsync(cancellationToken).GetAwaiter().GetResult();

        logger.LogInfo($"{nameof(TagManagerDownloaderService)}: Finished.");
    }
}
