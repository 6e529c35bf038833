using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Chime.Utils
{
    /// <summary>
    /// Finds the running processes of one of Chime's programs (Chime.exe, ChimeHealthMonitor.exe). Under Mono a program's
    /// process is named after the runtime, so there they are found by their command line.
    /// </summary>
    public static class ChimeProcess
    {
        /// <summary>
        /// Returns null when no Chime.exe process is found.
        /// </summary>
        public static Process Find() => Find("Chime.exe").FirstOrDefault();

        public static IEnumerable<Process> Find(string fileName)
        {
            var byName = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(fileName));
            // Looks up by name first. The /proc scan runs only when nothing matched and /proc
            // exists.
            if (byName.Any() || !Directory.Exists("/proc"))
            {
                return byName;
            }

            var processes = new List<Process>();
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                try
                {
                    // cmdline separates arguments with NUL. For "mono --debug Chime.exe" the
                    // program is Chime.exe, the first argument not starting with '-'.
                    var args = File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0');
                    if (args.Length > 1 && Path.GetFileName(args[0]).StartsWith("mono", StringComparison.Ordinal)
                        && args.Skip(1).FirstOrDefault(a => !a.StartsWith("-", StringComparison.Ordinal)) is string program
                        && string.Equals(Path.GetFileName(program), fileName, StringComparison.OrdinalIgnoreCase))
                    {
                        // The directory name is the process id. Non-numeric directories throw and
                        // are skipped.
                        processes.Add(Process.GetProcessById(int.Parse(Path.GetFileName(dir))));
                    }
                }
                catch (Exception)
                {
                    // not a process directory, or the process has ended
                }
            }

            return processes;
        }
    }
}
