/*
 * Reads appsettings.json from the executable's folder and wires two services that share one local
 * container file: a timed task downloads the tag manager container to it, and a rollout recorder
 * reads it back through the same loader. Both services get one logger and one cancellation token,
 * and each runs on its own thread. Main blocks until every thread has returned and only then
 * disposes the services.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Microsoft.Extensions.Configuration;
using OfficeSuite.Settings;
using OfficeSuite.TagManager.MsTagManager.Fetch;
using OfficeSuite.TagManager.MsTagManager.Types;
using QuareFen.Configuration;
using QuareFen.Constants;
using QuareFen.Core.Contracts;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Diagnostics;
using QuareFen.Services;
using QuareFen.Telemetry;
using QuareFen.Windows.Timing;

namespace QuareFen.TagManagerDownloader.Service;
public static class Program
{
    /// <summary>
    /// Builds both services from appsettings.json, runs each on its own thread and stops them on
    /// Ctrl+C. Data is kept under LocalApplicationData/QuareFen/TagManagerDownloader.
    /// </summary>
    public static void Main()
    {
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json")
            .Build();
        var dataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuareFen", "TagManagerDownloader");
        // The container id names the local file and also goes to the downloader as the container
        // to fetch.
        var containerId = configuration[TagManagerSettingsConfigKeys.ContainerIdKeyName];
        var logger = new ConsoleLogger();

        // A missing Environment key falls back to Production, and a missing TestConfiguration
        // section yields null from Get, so an empty dictionary is passed instead.
        var appConfiguration = new TagManagerAppConfigurationProvider(
            new EnvironmentContext(configuration.GetValue("Environment", EnvironmentType.Production)),
            new TestConfiguration(configuration.GetSection("TestConfiguration").Get<Dictionary<string, string>>()
                ?? new Dictionary<string, string>()));
        // This one object is shared by the downloader, the rollout service and the recorder's
        // factory, so all of them agree on JsonFileName.
        var downloaderConfiguration = new DownloaderConfiguration(
            appConfiguration.GetTagManagerUrl(),
            containerId,
            Path.Combine(dataFolder, $"{containerId}.json"),
            appConfiguration.GetSyncTagManagerInMinutes());
        var loader = new JsonTagManagerLoader();

        var downloadTask = new TagManagerDownloadTask(
            downloaderConfiguration,
            logger,
            new LogTelemetry(logger),
            new TagManagerSettingsStorage(new SharedSettingsFileRepository(Path.Combine(dataFolder, "settings.json"))),
            loader,
            new HttpTagManagerFileDownloader(downloaderConfiguration, new HttpClient(), new ServiceTagManagerLogger(logger)));
        // The factory reads the container file again on each call instead of once here, so every
        // proxy it hands out reflects what the downloader last saved.
        var recorder = new DockedModulesRolloutRecorder(
            configuration.GetSection("DockedModulesRollout").Get<DockedModulesRolloutConfiguration>(),
            () => new Owned<ITagManagerProxy>(new TagManagerProxy(loader.Load(downloaderConfiguration.JsonFileName))),
            new FolderProcessRegistry(Path.Combine(dataFolder, "processes")),
            logger);

        var services = new IService[]
        {
            new TagManagerDownloaderService(logger, new TimerTaskService<TagManagerDownloadTask>(downloadTask, logger)),
            new DockedModulesRolloutService(recorder, downloaderConfiguration, logger),
        };

        using var cancellation = new CancellationTokenSource();
        // Setting e.Cancel keeps Ctrl+C from ending the process, so Main can still join the
        // threads and dispose the services; the token asks each Run to stop.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            cancellation.Cancel();
        };

        // Run is a blocking call, so each service needs a thread of its own to run alongside the
        // other.
        var threads = services.Select(service => new Thread(() => service.Run(cancellation.Token))).ToList();
        threads.ForEach(thread => thread.Start());
        threads.ForEach(thread => thread.Join());

        // Disposal comes only after every Join, so no service is disposed while any Run is still
        // executing.
        foreach (var service in services)
        {
            service.Dispose();
        }
    }
}
