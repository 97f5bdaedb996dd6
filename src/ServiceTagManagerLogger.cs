/*
 * Adapts the tag manager library's logger interface to the host ILogger, passing each message and
 * exception unchanged to the method of the same name. The constructor does no null check, so a
 * null logger fails only on the first log call.
 */
using System;
using MsTagManager = OfficeSuite.TagManager.MsTagManager;
using ILogger = QuareFen.Core.Contracts.Interfaces.ILogger;


namespace QuareFen.TagManagerDownloader.Service;
public class ServiceTagManagerLogger : MsTagManager.ITagManagerLogger
{
    private readonly ILogger logger;

    public ServiceTagManagerLogger(ILogger logger)
    {
        this.logger = logger;
    }

    public void LogDebug(string message)
    {
        logger.LogDebug(message);
    }

    public void LogError(string message, Exception exception)
    {
        logger.LogError(message, exception);
    }

    public void LogInfo(string message)
    {
        logger.LogInfo(message);
    }

    public void LogInfo(string message, Exception exception)
    {
        logger.LogInfo(message, exception);
    }
}
