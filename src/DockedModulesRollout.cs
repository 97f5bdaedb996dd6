/*
 * Works out which rollout cohort this machine is in, reads that cohort's boolean answer from a tag
 * manager proxy, records it through DockedModulesRollout and then hands off to
 * DockedModulesCommit. Each Record call runs these steps in order and stops at the first one that
 * yields nothing. DockedModulesRolloutService runs that pass at start-up, on rename events for the
 * downloader's JSON configuration file and every fifteen minutes until cancelled. All passes go
 * through one lock, so a watcher event and a timed recheck cannot record at the same time.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using QuareFen.Core.Contracts;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Diagnostics;
using QuareFen.Services;
using QuareFen.Settings;
using OfficeSuiteFetch = OfficeSuite.TagManager.MsTagManager.Fetch;
using OfficeSuiteTypes = OfficeSuite.TagManager.MsTagManager.Types;

namespace QuareFen.TagManagerDownloader.Service
{
    /// <summary>
    /// Holds the product's registry path, one tag manager variable for each cohort, and the process
    /// types passed to the last-instance commit check.
    /// </summary>
    public sealed record DockedModulesRolloutConfiguration(
        string ProductRegistryPath,
        string NewUsersVariable,
        string ExistingUsersVariable,
        IReadOnlyList<int> CountedProcessTypes);

    public sealed class DockedModulesRolloutRecorder
    {
        private const string LogPrefix = "[DockingRollout]";

        private readonly DockedModulesRolloutConfiguration configuration;
        /// <summary>
        /// Each read creates a proxy wrapped in Owned and disposes it when the read ends.
        /// </summary>
        private readonly System.Func<Owned<OfficeSuiteTypes.ITagManagerProxy>> createProxy;
        private readonly IProcessRegistry processRegistry;
        private readonly ILogger logger;

        public DockedModulesRolloutRecorder(
            DockedModulesRolloutConfiguration configuration,
            System.Func<Owned<OfficeSuiteTypes.ITagManagerProxy>> createProxy,
            IProcessRegistry processRegistry,
            ILogger logger)
        {
            this.configuration = configuration
                ?? throw new System.ArgumentNullException(nameof(configuration));
            this.createProxy = createProxy
                ?? throw new System.ArgumentNullException(nameof(createProxy));
            this.processRegistry = processRegistry
                ?? throw new System.ArgumentNullException(nameof(processRegistry));
            this.logger = logger ?? throw new System.ArgumentNullException(nameof(logger));
        }

        public void Record()
        {
            var rollout = new DockedModulesRollout(configuration.ProductRegistryPath);

            // A null IsNewUser means no cohort has been assigned yet. Only a true or false value
            // lets the pass continue, and true selects NewUsersVariable.
            if (rollout.IsNewUser is not bool isNewUser)
            {
                logger.LogInfo($"{LogPrefix} no cohort yet: the product has not been launched " +
                    "since the rollout shipped.");

                return;
            }

            var variable = isNewUser ? configuration.NewUsersVariable : configuration.ExistingUsersVariable;

            // If the variable is absent or the permille check fails, nothing is recorded and the
            // stored answer is left as it is.
            if (!TryRead(variable, out var enabled))
            {
                logger.LogInfo(
                    $"{LogPrefix} '{variable}' has no answer; the recorded one stays.");

                return;
            }

            if (!rollout.TryRecord(enabled))
            {
                logger.LogWarn(
                    $"{LogPrefix} could not record '{variable}'={enabled}.");

                return;
            }

            logger.LogInfo($"{LogPrefix} recorded '{variable}'={enabled}.");

            // Reached only after a successful record. DockedModulesCommit gets an array copy of
            // the counted process types.
            DockedModulesCommit.CommitIfLastInstance(
                configuration.ProductRegistryPath,
                processRegistry,
                logger,
                configuration.CountedProcessTypes.ToArray());
        }

        private bool TryRead(string variable, out bool enabled)
        {
            using var owned = createProxy();
            var proxy = owned.Value;

            // TryGetBool sets enabled, but when the permille check below fails the method returns
            // false and the caller ignores the value.
            if (!proxy.TryGetBool(variable, out enabled))
            {
                return false;
            }

            if (!HasKnownPermile(proxy))
            {
                logger.LogWarn($"{LogPrefix} the permille could not be read.");

                return false;
            }

            return true;
        }

        /// <summary>
        /// True when any data layer entry keyed "permile" parses as a non-negative
        /// invariant-culture integer. "250" and " 0 " pass, while "-1", "abc" and an empty value
        /// fail.
        /// </summary>
        private static bool HasKnownPermile(OfficeSuiteTypes.ITagManagerProxy proxy) =>
            proxy.GetDataLayerVariables().Any(variable =>
                variable.Key == "permile" &&
                int.TryParse(variable.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) &&
                value >= 0);
    }

    /// <summary>
    /// Records the rollout cohort's answer at start-up, whenever the downloader's configuration
    /// file is renamed into place, and at a fixed recheck interval.
    /// </summary>
    public sealed class DockedModulesRolloutService : IService
    {
        private static readonly System.TimeSpan RecheckInterval = System.TimeSpan.FromMinutes(15);

        private readonly DockedModulesRolloutRecorder recorder;
        private readonly OfficeSuiteFetch.DownloaderConfiguration downloaderConfiguration;
        private readonly ILogger logger;
        private readonly object recordLock = new object();

        public DockedModulesRolloutService(
            DockedModulesRolloutRecorder recorder,
            OfficeSuiteFetch.DownloaderConfiguration downloaderConfiguration,
            ILogger logger)
        {
            this.recorder = recorder ?? throw new System.ArgumentNullException(nameof(recorder));
            this.downloaderConfiguration = downloaderConfiguration
                ?? throw new System.ArgumentNullException(nameof(downloaderConfiguration));
            this.logger = logger ?? throw new System.ArgumentNullException(nameof(logger));
        }

        public void Run(CancellationToken cancellationToken)
        {
            var directory = System.IO.Path.GetDirectoryName(downloaderConfiguration.JsonFileName);
            // The FileSystemWatcher constructor needs an existing directory, and CreateDirectory
            // does nothing when the folder is already there.
            System.IO.Directory.CreateDirectory(directory);

            using var watcher = new System.IO.FileSystemWatcher(
                directory, System.IO.Path.GetFileName(downloaderConfiguration.JsonFileName));

            // This handler runs on a watcher thread, which is why RecordSafely takes a lock. The
            // filter is the configuration file's own name.
            watcher.Renamed += (_, _) => RecordSafely();
            watcher.EnableRaisingEvents = true;

            RecordSafely();

            // WaitOne returns true once cancellation is signalled, which ends the loop. Otherwise
            // it times out after RecheckInterval and another pass runs.
            while (!cancellationToken.WaitHandle.WaitOne(RecheckInterval))
            {
                RecordSafely();
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Catches and logs every exception from a pass, so one failure neither stops the recheck
        /// loop nor escapes the watcher's event handler.
        /// </summary>
        private void RecordSafely()
        {
            lock (recordLock)
            {
                try
                {
                    recorder.Record();
                }
                catch (System.Exception ex)
                {
                    logger.LogError("[DockingRollout] recording the rollout's answer failed.", ex);
                }
            }
        }
    }
}
