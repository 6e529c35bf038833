using System;
using System.Diagnostics;
using System.Reflection;
using Chime.Utils.ConsoleTables;

namespace Chime.Utils
{
    /// <summary>
    /// Facts about the running program and machine, for the start-up log and the debug manifest.
    /// </summary>
    public static class SystemInformation
    {
        /// <summary>
        /// Returns a two-column table describing the program whose main type is given and the machine it runs on.
        /// </summary>
        public static ConsoleTable AsTable(Type programType)
        {
            var assembly = (programType ?? typeof(SystemInformation)).Assembly;
            var table = new ConsoleTable("Item", "Value");

            table.AddRow("Program", assembly.GetName().Name);
            table.AddRow("Version", assembly.GetName().Version);
            table.AddRow("Location", assembly.Location);
            table.AddRow("Machine", Environment.MachineName);
            table.AddRow("Operating system", Environment.OSVersion);
            table.AddRow("Runtime", RuntimeDescription());
            table.AddRow("64-bit process", Environment.Is64BitProcess);
            table.AddRow("Processors", Environment.ProcessorCount);
            table.AddRow("User", Environment.UserDomainName + "\\" + Environment.UserName);
            table.AddRow("Process ID", Process.GetCurrentProcess().Id);
            table.AddRow("Working directory", Environment.CurrentDirectory);
            table.AddRow("Time zone", TimeZoneInfo.Local.DisplayName);
            table.AddRow("Culture", System.Globalization.CultureInfo.CurrentCulture.Name);

            return table;
        }

        private static string RuntimeDescription()
        {
            var mono = Type.GetType("Mono.Runtime");
            var displayName = mono?.GetMethod("GetDisplayName", BindingFlags.NonPublic | BindingFlags.Static)?.Invoke(null, null) as string;
            return displayName != null
                ? $"Mono {displayName} (CLR {Environment.Version})"
                : $".NET Framework (CLR {Environment.Version})";
        }
    }
}
