// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using System;
using System.IO;
using System.Linq;

namespace Nancy
{
    /// <summary>The site's root (the program's folder) and case-insensitive lookup of files under it.</summary>
    internal static class RootPath
    {
        public static string Root => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>The full path of the file at the relative path, whatever the case of its parts; null if none.</summary>
        public static string Find(string relativePath)
        {
            var path = Root;
            foreach (var part in relativePath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (part == ".." || !Directory.Exists(path))
                {
                    return null;
                }
                var exact = Path.Combine(path, part);
                path = File.Exists(exact) || Directory.Exists(exact) ? exact : Directory.EnumerateFileSystemEntries(path).FirstOrDefault(e => string.Equals(Path.GetFileName(e), part, StringComparison.OrdinalIgnoreCase));
                if (path == null)
                {
                    return null;
                }
            }
            return File.Exists(path) ? path : null;
        }
    }
}
