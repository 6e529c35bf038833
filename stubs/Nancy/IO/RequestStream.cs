// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using System.IO;

namespace Nancy.IO
{
    /// <summary>The request body, held in memory so it can be read more than once.</summary>
    public class RequestStream : MemoryStream
    {
        public RequestStream(byte[] body) : base(body ?? new byte[0], false)
        {
        }
    }
}
