// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Nancy.Owin
{
    /// <summary>Nancy as the end of an OWIN pipeline: answers every request of the environment it is given.</summary>
    public static class NancyMiddleware
    {
        public const string RequestEnvironmentKey = "OWIN_REQUEST_ENVIRONMENT";

        /// <summary>Builds the request from the OWIN environment, lets Nancy answer it and writes the response back.</summary>
        public static async Task Invoke(IDictionary<string, object> environment)
        {
            T Get<T>(string key) where T : class => environment.TryGetValue(key, out var value) ? value as T : null;
            var requestHeaders = Get<IDictionary<string, string[]>>("owin.RequestHeaders") ?? new Dictionary<string, string[]>();
            var scheme = Get<string>("owin.RequestScheme") ?? "http";
            var host = requestHeaders.Where(h => h.Key.Equals("Host", StringComparison.OrdinalIgnoreCase)).SelectMany(h => h.Value).FirstOrDefault() ?? "localhost";
            var hostUri = new Uri(scheme + "://" + host);
            var url = new Url(scheme, hostUri.Host, hostUri.IsDefaultPort ? (int?)null : hostUri.Port, Get<string>("owin.RequestPathBase"), Get<string>("owin.RequestPath"), Get<string>("owin.RequestQueryString"));
            // The whole request body is read into memory here before the request is built. Nancy
            // 1.x instead wraps the OWIN body in a RequestStream, which can switch to a temporary
            // file for large bodies.
            var body = new MemoryStream();
            if (Get<Stream>("owin.RequestBody") is Stream input)
            {
                await input.CopyToAsync(body);
            }
            var method = Get<string>("owin.RequestMethod") ?? "GET";
            var context = new NancyContext { Request = new Request(method, url, body.ToArray(), requestHeaders, Get<string>("server.RemoteIpAddress")) };
            context.Items[RequestEnvironmentKey] = environment;

            var response = await NancyEngine.HandleRequest(context);

            environment["owin.ResponseStatusCode"] = (int)response.StatusCode;
            var headers = Get<IDictionary<string, string[]>>("owin.ResponseHeaders");
            foreach (var header in response.Headers)
            {
                headers[header.Key] = new[] { header.Value };
            }
            headers["Content-Type"] = new[] { response.ContentType };
            if (response.Cookies.Count > 0)
            {
                headers["Set-Cookie"] = response.Cookies.Select(c => c.ToString()).ToArray();
            }
            response.Contents(method.Equals("HEAD", StringComparison.OrdinalIgnoreCase) ? Stream.Null : Get<Stream>("owin.ResponseBody"));
        }
    }
}
