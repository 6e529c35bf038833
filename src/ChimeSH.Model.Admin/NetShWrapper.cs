/*
 * Runs netsh with the given arguments and returns its standard output as text; GetSSLCert uses it
 * to show the SSL binding of an ip:port pair. Off Windows, or when netsh can't be run, the result
 * is an empty string.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using log4net;

namespace ChimeSH.Model.Admin
{
    /// <summary>
    /// Queries of the HTTP.sys configuration through netsh; empty where there is no netsh (not Windows).
    /// </summary>
    public static class NetShWrapper
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static string GetSSLCert(string ipPort)
        {
            return Run($"http show sslcert ipport={ipPort}");
        }

        private static string Run(string arguments)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return string.Empty;
            }
            try
            {
                var info = new ProcessStartInfo("netsh", arguments) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                using (var process = Process.Start(info))
                {
                    // Output is read to the end before WaitForExit, so a full output pipe can't
                    // stall netsh while this waits.
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return output;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"netsh {arguments} failed", ex);
                return string.Empty;
            }
        }
    }
}
