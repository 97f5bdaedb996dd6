// Stand-in for the maker's process registry: a folder where each running product process has a file
// named by its process id that holds its process type.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace QuareFen.Diagnostics
{
    public interface IProcessRegistry
    {
        bool IsRunning(int processType);
    }

    /// <summary>
    /// A file counts only while the process that its name gives is alive.
    /// </summary>
    public sealed class FolderProcessRegistry : IProcessRegistry
    {
        private readonly string folder;

        public FolderProcessRegistry(string folder)
        {
            this.folder = folder;
        }

        public bool IsRunning(int processType)
        {
            return Directory.Exists(this.folder) && Directory.EnumerateFiles(this.folder).Any(file =>
                int.TryParse(Path.GetFileName(file), out var processId) &&
                int.TryParse(File.ReadAllText(file), out var type) &&
                type == processType &&
                IsAlive(processId));
        }

        private static bool IsAlive(int processId)
        {
            try
            {
                using var process = Process.GetProcessById(processId);
                return !process.HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
