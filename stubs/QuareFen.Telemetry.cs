// Stand-in for the maker's telemetry server client: a report is written to the service log instead.
using System;
using QuareFen.Core.Contracts.Interfaces;

namespace QuareFen.Telemetry
{
    public interface ITelemetry
    {
        void SendException(string message, Exception exception);
    }

    public sealed class LogTelemetry : ITelemetry
    {
        private readonly ILogger logger;

        public LogTelemetry(ILogger logger)
        {
            this.logger = logger;
        }

        public void SendException(string message, Exception exception)
        {
            this.logger.LogError($"[Telemetry] {message}", exception);
        }
    }
}
