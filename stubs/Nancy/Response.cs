// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Nancy
{
    public class Response
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;

        public string ContentType { get; set; } = "text/html";

        public IDictionary<string, string> Headers { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public IList<NancyCookie> Cookies { get; } = new List<NancyCookie>();

        /// <summary>Writes the body to the response stream.</summary>
        public Action<Stream> Contents { get; set; } = stream => { };

        public Response WithStatusCode(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
            return this;
        }

        public Response WithStatusCode(int statusCode) => WithStatusCode((HttpStatusCode)statusCode);

        public Response WithCookie(NancyCookie cookie)
        {
            Cookies.Add(cookie);
            return this;
        }

        public Response AsAttachment(string fileName = null, string contentType = null)
        {
            // With no file name this stub writes filename="" without a check. Nancy 1.x throws an
            // ArgumentException when the name is null or empty and cannot be taken from a file
            // response.
            Headers["Content-Disposition"] = "attachment; filename=\"" + fileName + "\"";
            ContentType = contentType ?? ContentType;
            return this;
        }

        public static implicit operator Response(HttpStatusCode statusCode) => new Response { StatusCode = statusCode };

        public static implicit operator Response(int statusCode) => new Response { StatusCode = (HttpStatusCode)statusCode };

        public static implicit operator Response(string contents)
        {
            var bytes = Encoding.UTF8.GetBytes(contents ?? string.Empty);
            return new Response { Contents = stream => stream.Write(bytes, 0, bytes.Length) };
        }
    }
}
