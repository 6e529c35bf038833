// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using System;
using System.IO;

namespace Nancy.Responses
{
    /// <summary>Copies the stream the source gives into the response, then disposes it.</summary>
    public class StreamResponse : Response
    {
        public StreamResponse(Func<Stream> source, string contentType)
        {
            ContentType = contentType;
            Contents = stream =>
            {
                using (var input = source())
                {
                    input.CopyTo(stream);
                }
            };
        }
    }
}
