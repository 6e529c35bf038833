// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using System.IO;

namespace Nancy
{
    /// <summary>A file posted in a multipart/form-data body.</summary>
    public class HttpFile
    {
        public HttpFile(string contentType, string name, Stream value, string key)
        {
            ContentType = contentType;
            Name = name;
            Value = value;
            Key = key;
        }

        public string ContentType { get; }
        public string Name { get; }
        public Stream Value { get; }
        public string Key { get; }
    }
}
