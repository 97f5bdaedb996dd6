// Stand-in for the maker's QuareFen.Core.Contracts library: Owned<T>, the ILogger contract and a
// console logger for the service.
using System;

namespace QuareFen.Core.Contracts
{
    /// <summary>
    /// Hands a value to its user, who disposes it together with this wrapper.
    /// </summary>
    public sealed class Owned<T> : IDisposable
    {
        public Owned(T value)
        {
            this.Value = value;
        }

        public T Value { get; }

        public void Dispose()
        {
            (this.Value as IDisposable)?.Dispose();
        }
    }
}

namespace QuareFen.Core.Contracts.Interfaces
{
    public interface ILogger
    {
        void LogDebug(string message);

        void LogInfo(string message);

        void LogInfo(string message, Exception exception);

        void LogWarn(string message);

        void LogError(string message, Exception exception);
    }

    /// <summary>
    /// Writes each entry to the console as its time, level, message and, when given, exception.
    /// </summary>
    public sealed class ConsoleLogger : ILogger
    {
        public void LogDebug(string message) => Write("DEBUG", message, null);

        public void LogInfo(string message) => Write("INFO", message, null);

        public void LogInfo(string message, Exception exception) => Write("INFO", message, exception);

        public void LogWarn(string message) => Write("WARN", message, null);

        public void LogError(string message, Exception exception) => Write("ERROR", message, exception);

        private static void Write(string level, string message, Exception exception)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message} {exception}".TrimEnd());
        }
    }
}
