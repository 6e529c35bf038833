// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using System.IO;
using System.Text;

namespace Nancy.Extensions
{
    public static class StreamExtensions
    {
        /// <summary>The whole stream as text; the position is left where it was.</summary>
        public static string AsString(this Stream stream, Encoding encoding = null)
        {
            var position = stream.Position;
            stream.Position = 0;
            var text = new StreamReader(stream, encoding ?? Encoding.UTF8).ReadToEnd();
            stream.Position = position;
            return text;
        }
    }
}
