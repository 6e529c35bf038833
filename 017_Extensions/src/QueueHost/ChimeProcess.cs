using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace LyncOnlineQueue
{
    /// <summary>
    /// Finds the running Chime.exe. Under Mono its process is named after the runtime, so there it is found by its command line.
    /// </summary>
    public static class ChimeProcess
    {
        public static Process Find()
        {
            var byName = Process.GetProcessesByName("Chime").FirstOrDefault();
            if (byName != null || !Directory.Exists("/proc"))
            {
                return byName;
            }

            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                try
                {
                    var args = File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0');
                    if (args.Length > 1 && Path.GetFileName(args[0]).StartsWith("mono", StringComparison.Ordinal)
                        && args.Skip(1).FirstOrDefault(a => !a.StartsWith("-", StringComparison.Ordinal)) is string program
                        && string.Equals(Path.GetFileName(program), "Chime.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        return Process.GetProcessById(int.Parse(Path.GetFileName(dir)));
                    }
                }
                catch (Exception)
                {
                    // not a process directory, or the process has ended
                }
            }

            return null;
        }
    }
}
