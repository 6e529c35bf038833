// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Nancy.IO;

namespace Nancy
{
    /// <summary>An HTTP request: query, form fields and files (urlencoded or multipart/form-data) are parsed from the body.</summary>
    public class Request
    {
        private readonly List<HttpFile> _files = new List<HttpFile>();

        public Request(string method, Url url, byte[] body, IDictionary<string, string[]> headers, string userHostAddress)
        {
            Method = method;
            Url = url;
            Headers = new RequestHeaders(headers);
            Body = new RequestStream(body);
            UserHostAddress = userHostAddress;
            Query = ParseUrlEncoded(url.Query.TrimStart('?'));
            var contentType = Headers.ContentType;
            var boundary = Regex.Match(contentType, @"boundary=""?([^"";]+)""?", RegexOptions.IgnoreCase);
            if (contentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
            {
                Form = ParseUrlEncoded(Encoding.UTF8.GetString(body ?? new byte[0]));
            }
            else if (contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) && boundary.Success && body != null)
            {
                Form = ParseMultipart(body, boundary.Groups[1].Value);
            }
            else
            {
                Form = new DynamicDictionary();
            }
        }

        public string Method { get; }
        public Url Url { get; }
        public RequestHeaders Headers { get; }
        public RequestStream Body { get; }
        public string UserHostAddress { get; }
        public dynamic Query { get; }
        public dynamic Form { get; }
        public IEnumerable<HttpFile> Files => _files;

        private static DynamicDictionary ParseUrlEncoded(string text)
        {
            var values = new DynamicDictionary();
            foreach (var pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var index = pair.IndexOf('=');
                var name = WebUtility.UrlDecode(index < 0 ? pair : pair.Substring(0, index));
                var value = index < 0 ? string.Empty : WebUtility.UrlDecode(pair.Substring(index + 1));
                string existing = values[name];
                values[name] = existing == null ? value : existing + "," + value;
            }
            return values;
        }

        private DynamicDictionary ParseMultipart(byte[] body, string boundary)
        {
            var values = new DynamicDictionary();
            var delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            var position = IndexOf(body, delimiter, 0);
            while (position >= 0)
            {
                var start = position + delimiter.Length + 2;
                var next = IndexOf(body, delimiter, start);
                var headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                if (next < 0 || headerEnd < 0 || headerEnd > next)
                {
                    break;
                }
                var partHeaders = Encoding.UTF8.GetString(body, start, headerEnd - start);
                var name = Regex.Match(partHeaders, @"\bname=""([^""]*)""", RegexOptions.IgnoreCase).Groups[1].Value;
                var fileName = Regex.Match(partHeaders, @"\bfilename=""([^""]*)""", RegexOptions.IgnoreCase);
                var type = Regex.Match(partHeaders, @"^Content-Type:\s*(.+?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                var dataStart = headerEnd + 4;
                var length = Math.Max(0, next - 2 - dataStart);
                // A part with filename="" becomes a file in this stub. Nancy 1.x treats a part
                // whose file name is empty as a form field.
                if (fileName.Success)
                {
                    _files.Add(new HttpFile(type.Success ? type.Groups[1].Value : "application/octet-stream", fileName.Groups[1].Value, new MemoryStream(body, dataStart, length, false), name));
                }
                else
                {
                    // A repeated field keeps only its last value here. Nancy 1.x gathers multipart
                    // fields in a NameValueCollection, so repeated values come out joined with
                    // commas, as the urlencoded parsing above does.
                    values[name] = Encoding.UTF8.GetString(body, dataStart, length);
                }
                position = next;
            }
            return values;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int start)
        {
            for (var i = start; i <= data.Length - pattern.Length; i++)
            {
                var j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
