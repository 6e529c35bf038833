// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using System.Web;

namespace Nancy
{
    public static class MimeTypes
    {
        /// <summary>The MIME type for the file name's extension (application/octet-stream if unknown).</summary>
        public static string GetMimeType(string fileName) => MimeMapping.GetMimeMapping(fileName);
    }
}
