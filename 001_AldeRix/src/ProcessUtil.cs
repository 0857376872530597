using System;
using System.Diagnostics;
using System.Linq;

namespace AldeRix
{
    public static class ProcessUtil
    {
        /// <summary>
        /// Ends every other process that runs the file as its program or has it loaded as a module.
        /// Processes whose modules can't be read (other users, system) or that can't be ended are
        /// skipped.
        /// </summary>
        public static void KillLockedProcesses(string filePath)
        {
            var currentId = Process.GetCurrentProcess().Id;
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    if (process.Id != currentId && process.Modules.Cast<ProcessModule>().Any(i =>
                            string.Equals(i.FileName, filePath, StringComparison.OrdinalIgnoreCase)))
                    {
                        process.Kill();
                        process.WaitForExit(5000);
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }
    }
}
