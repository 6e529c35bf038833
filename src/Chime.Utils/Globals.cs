using System;

namespace Chime.Utils
{
    /// <summary>
    /// Process-wide values set at start-up.
    /// </summary>
    public static class Globals
    {
        /// <summary>
        /// The directory Chime runs in (set by the service at start; the program's directory until then).
        /// </summary>
        public static string BaseDir { get; private set; } = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Sets <see cref="BaseDir"/>.
        /// </summary>
        public static void SetBaseDir(string baseDir)
        {
            BaseDir = baseDir ?? AppDomain.CurrentDomain.BaseDirectory;
        }
    }
}
