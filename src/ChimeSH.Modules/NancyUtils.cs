/*
 * Helpers for Nancy modules in three groups. The first reads the signed-in user from the OWIN
 * environment dictionary that the host puts in the request context. The second builds download
 * responses (JSON, CSV, zip, file on disk, text, HTML, PDF) by wrapping a stream in a
 * StreamResponse with attachment headers. The third parses query parameters into ints, strings or
 * UTC dates, with defaults or exceptions. Nancy calls the stream factory only when it writes the
 * response, so each builder must leave the stream rewound and sized before returning it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Principal;
using System.Text;
using Nancy;
using Nancy.Bootstrapper;
using Nancy.ErrorHandling;
using Nancy.IO;
using Nancy.Owin;
using Nancy.Responses;
using Nancy.Security;
using Newtonsoft.Json;

namespace ChimeSH.Modules
{
    public static class NancyUtils
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static string GetUsername(this NancyContext context)
        {
            return GetUsername(context, out _);
        }

        /// <summary>
        /// The out flag is set to false and no path in this method changes it. Any failure in the
        /// lookup below is logged and gives null, so callers cannot tell "no user" from "lookup
        /// failed".
        /// </summary>
        public static string GetUsername(NancyContext context, out bool isApiKey)
        {
            isApiKey = false;

            if (context != null)
            {
                try
                {
                    // A missing environment entry, a missing "server.User" key or a value of the
                    // wrong type throws here. The catch below handles all of these.
                    var user = (IPrincipal)((IDictionary<string, object>)context.Items["OWIN_REQUEST_ENVIRONMENT"])["server.User"];

                    if (user != null)
                    {
                        return user.Identity.Name;
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Exception in " + e.TargetSite.Name, e);
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike GetUsername this has no null check on context. A null context throws inside the
        /// try, is logged, and returns null.
        /// </summary>
        public static IIdentity GetUser(NancyContext context)
        {
            try
            {
                var user = (IPrincipal)((IDictionary<string, object>)context.Items["OWIN_REQUEST_ENVIRONMENT"])["server.User"];

                if (user != null)
                {
                    return user.Identity;
                }
            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name, e);
                return null;
            }
            return null;
        }

        public static Response JsonResponse(this object data)
        {
            // Nancy's implicit string-to-Response conversion writes the serialized text as the
            // body. The content type is then replaced so clients treat the body as JSON.
            var response = (Response)JsonConvert.SerializeObject(data);
            response.ContentType = "application/json";
            return response;
        }

        public static Response JsonFileResponse(string downloadFilename, object data)
        {
            var jsonString = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
            // A MemoryStream built over an existing byte array starts at position 0, so no rewind
            // is needed. Content-Length is the encoded byte count, not the character count.
            var ms = new MemoryStream(UTF8Encoding.UTF8.GetBytes(jsonString));

            var response = new StreamResponse(() => ms, "application/json");

            response.Headers.Add("Content-Disposition", "attachment; filename=\"" + downloadFilename + "\"");
            response.Headers.Add("Content-Length", ms.Length.ToString());

            return response;
        }

        public static Response CsvResponse(string csvData, string downloadFilename)
        {
            var stream = new MemoryStream();
            // The UTF-8 byte-order mark is written first so readers of the file detect the
            // encoding. It also counts toward Content-Length: "a,b" gives 3 preamble bytes plus 3
            // data bytes, so 6.
            stream.Write(UTF8Encoding.UTF8.GetPreamble(), 0, UTF8Encoding.UTF8.GetPreamble().Length);

            var bytes = new UTF8Encoding().GetBytes(csvData);
            stream.Write(bytes, 0, bytes.Length);
            // Writing left the position at the end. Without this rewind the response would read
            // from the end and send an empty body.
            stream.Position = 0L;

            var response = new StreamResponse(() => stream, "text/csv");

            response.Headers.Add("Content-Disposition", "attachment; filename=\"" + downloadFilename + "\"");
            response.Headers.Add("Content-Length", stream.Length.ToString());

            return response;
        }

        public static Response ZipResponse(MemoryStream ms, string downloadFilename)
        {
            if (ms == null) throw new ArgumentNullException(nameof(ms));
            if (string.IsNullOrEmpty(downloadFilename)) throw new ArgumentNullException(nameof(downloadFilename));

            // The caller may hand over a stream it has just filled, with the position at the end.
            // Rewinding makes the whole archive get sent.
            ms.Position = 0L;
            var response = new StreamResponse(() => ms, "application/zip") { Headers = { { "Content-Length", ms.Length.ToString() } } };

            // AsAttachment adds the Content-Disposition header with the given filename.
            return response.AsAttachment(downloadFilename);
        }

        public static Response FileResponse(string path)
        {
            using (new MemoryStream())
            {
                // FileShare.ReadWrite lets the file be opened while other processes still write to
                // it. Content-Length is the length at open time. The stream is not disposed here
                // and is handed to the response. A missing path throws to the caller.
                var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                var filename = Path.GetFileName(path);

                // The MIME type comes from the file name's extension.
                var response = new StreamResponse(() => file, Nancy.MimeTypes.GetMimeType(filename));

                response.Headers.Add("Content-Length", file.Length.ToString());

                return response.AsAttachment(filename);
            }
        }

        public static Response TextFileResponse(byte[] data, string downloadFilename)
        {
            // Each call of the factory wraps the same array in a fresh stream. No Content-Length
            // is set here.
            var response = new StreamResponse(() => new MemoryStream(data), "text/plain");
            response.Headers.Add("Content-Disposition", "attachment; filename=\"" + downloadFilename + "\"");
            return response;
        }

        public static Response HtmlFileResponse(byte[] data, string downloadFilename)
        {
            var response = new StreamResponse(() => new MemoryStream(data), "text/html");
            response.Headers.Add("Content-Disposition", "attachment; filename=\"" + downloadFilename + "\"");
            return response;
        }

        public static Response PdfFileResponse(byte[] data, string downloadFilename)
        {
            var response = new StreamResponse(() => new MemoryStream(data), "application/pdf");
            response.Headers.Add("Content-Disposition", "attachment; filename=\"" + downloadFilename + "\"");
            return response;
        }

        public static string ReadAsString(this RequestStream requestStream)
        {
            // The body may already have been read, for example by model binding. Seeking to the
            // start makes the whole body readable again.
            requestStream.Seek(0, SeekOrigin.Begin);

            using (var streamReader = new StreamReader(requestStream))
            {
                return streamReader.ReadToEnd();
            }
        }

        public static int GetQueryParam(this DynamicDictionary query, string paramName, int @default = -1)
        {
            // A missing key compares equal to null and gives the default. A non-numeric value
            // fails TryParse and also gives the default. For example "?page=5" gives 5, while
            // "?page=abc" gives -1.
            if ((bool)(query[paramName] != null) && Int32.TryParse((string)query[paramName], out int id))
            {
                return id;
            }

            return @default;
        }

        public static int GetQueryParam(this Request req, string paramName, int @default = -1)
        {
            // Same rules as the DynamicDictionary overload, applied to the request's query.
            if ((bool)(req.Query[paramName] != null) && int.TryParse((string)req.Query[paramName], out int id))
            {
                return id;
            }

            return @default;
        }

        public static string GetQueryParamString(this Request req, string paramName, string @default = null)
        {
            if (req.Query[paramName] != null)
            {
                // The dynamic query value is converted to string on return.
                return req.Query[paramName];
            }

            return @default;
        }

        public static DateTime GetQueryParamUTC(this Request req, string paramName)
        {
            try
            {
                // Parse uses the current culture. ToUniversalTime treats a value with no offset as
                // server-local time and shifts it to UTC. A missing or unparseable value is
                // rethrown as an ArgumentException that names the parameter.
                return DateTime.Parse(req.Query[paramName]).ToUniversalTime();
            }
            catch (ArgumentNullException e)
            {
                throw new ArgumentException("Invalid query parameter " + paramName, paramName, e);
            }
            catch (FormatException e)
            {
                throw new ArgumentException("Invalid query parameter " + paramName, paramName, e);
            }
        }

        public static DateTime GetQueryParamUTC(this DynamicDictionary query, string paramName)
        {
            try
            {
                // Same parsing and error rules as the Request overload, applied to a bare query
                // dictionary.
                return DateTime.Parse(query[paramName]).ToUniversalTime();
            }
            catch (ArgumentNullException e)
            {
                throw new ArgumentException("Invalid query parameter " + paramName, paramName, e);
            }
            catch (FormatException e)
            {
                throw new ArgumentException("Invalid query parameter " + paramName, paramName, e);
            }
        }

        public static DateTime? GetQueryParamUTCMaybe(this Request req, string paramName)
        {
            if (req.Query[paramName] == null)
            {
                return null;
            }
            else
            {
                // Both a missing value and an unparseable value give null here, so callers cannot
                // tell the two cases apart.
                var isDate = DateTime.TryParse(req.Query[paramName], out DateTime d);
                if (isDate)
                {
                    return d.ToUniversalTime();
                }
                else
                {
                    return null;
                }
            }
        }
    }
}
