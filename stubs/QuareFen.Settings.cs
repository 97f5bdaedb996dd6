// Stand-in for the maker's QuareFen.Settings library over the Windows registry, which this machine
// lacks: a registry key is a folder under LocalApplicationData/Registry ('\' separates keys, an
// absolute path is used as it is) and each value a file in it.
using System;
using System.IO;
using System.Linq;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Diagnostics;

namespace QuareFen.Settings
{
    public sealed class DockedModulesRollout
    {
        private const string NewUserValue = "DockedModulesNewUser";
        private const string RecordedValue = "DockedModulesRecorded";
        private const string EnabledValue = "DockedModulesEnabled";

        private readonly string keyFolder;

        public DockedModulesRollout(string productRegistryPath)
        {
            this.keyFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Registry",
                productRegistryPath.Replace('\\', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// The cohort that the product writes as 1 or 0; null until it has written one.
        /// </summary>
        public bool? IsNewUser => File.Exists(ValuePath(NewUserValue))
            ? File.ReadAllText(ValuePath(NewUserValue)).Trim() == "1"
            : null;

        public bool TryRecord(bool enabled)
        {
            try
            {
                Directory.CreateDirectory(this.keyFolder);
                File.WriteAllText(ValuePath(RecordedValue), enabled ? "1" : "0");
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Copies the recorded answer to the value that the product reads, and returns it.
        /// </summary>
        internal string Commit()
        {
            var value = File.ReadAllText(ValuePath(RecordedValue));
            File.WriteAllText(ValuePath(EnabledValue), value);
            return value;
        }

        private string ValuePath(string name) => Path.Combine(this.keyFolder, name);
    }

    public static class DockedModulesCommit
    {
        /// <summary>
        /// While a counted process type runs the recorded answer waits for a later call; else it is
        /// committed.
        /// </summary>
        public static void CommitIfLastInstance(
            string productRegistryPath,
            IProcessRegistry processRegistry,
            ILogger logger,
            params int[] countedProcessTypes)
        {
            var running = countedProcessTypes.Where(processRegistry.IsRunning).ToList();
            if (running.Count > 0)
            {
                logger.LogInfo($"[DockingRollout] process types {string.Join(", ", running)} still run; the commit waits.");
                return;
            }

            var value = new DockedModulesRollout(productRegistryPath).Commit();
            logger.LogInfo($"[DockingRollout] committed DockedModulesEnabled={value}.");
        }
    }
}
