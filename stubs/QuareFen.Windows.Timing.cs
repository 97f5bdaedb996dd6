// Stand-in for the maker's QuareFen.Windows.Timing library: a task run on a polling timer.
using System;
using System.Threading;
using System.Threading.Tasks;
using QuareFen.Core.Contracts.Interfaces;

namespace QuareFen.Windows.Timing
{
    public interface ITimerTask
    {
        TimeSpan PollInterval { get; }

        TimeSpan GetRunInterval();

        DateTime GetLastRunDateTime();

        bool CanExecute();

        Task ExecuteAsync(CancellationToken cancellationToken);
    }

    /// <summary>
    /// Each poll runs the task when it can execute and its run interval has passed since its last
    /// run; a failed run is logged and the loop goes on until cancellation.
    /// </summary>
    public sealed class TimerTaskService<T> where T : ITimerTask
    {
        private readonly T task;
        private readonly ILogger logger;

        public TimerTaskService(T task, ILogger logger)
        {
            this.task = task;
            this.logger = logger;
        }

        public async Task RunAsync(CancellationToken cancellationToken)
        {
            while (true)
            {
                try
                {
                    if (this.task.CanExecute() &&
                        DateTime.UtcNow - this.task.GetLastRunDateTime() >= this.task.GetRunInterval())
                    {
                        await this.task.ExecuteAsync(cancellationToken);
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    this.logger.LogWarn($"{typeof(T).Name} failed: {ex.Message} It runs again at the next poll.");
                }

                try
                {
                    await Task.Delay(this.task.PollInterval, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
    }
}
