// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Owin.Logging;
using Owin;
using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace Microsoft.Owin.Host.HttpListener
{
    /// <summary>
    /// The OWIN server over System.Net.HttpListener: maxAccepts accept loops, at most maxRequests requests at once.
    /// The request queue limit belongs to HTTP.sys; HttpListener has none, so it is only kept.
    /// </summary>
    public sealed class OwinHttpListener : IDisposable
    {
        private System.Net.HttpListener _listener;
        private readonly CancellationTokenSource _stopping = new CancellationTokenSource();
        private int _maxAccepts = 5 * Environment.ProcessorCount;
        private int _maxRequests = int.MaxValue;
        private long _requestQueueLimit = 1000;
        private SemaphoreSlim _requests;
        private readonly List<string> _pathBases = new List<string>();
        private AppFunc _app;
        private IAppBuilder _builder;

        public void GetRequestProcessingLimits(out int maxAccepts, out int maxRequests)
        {
            maxAccepts = _maxAccepts;
            maxRequests = _maxRequests;
        }

        /// <summary>
        /// These limits are read only in Start. Values set afterwards don't change the running
        /// accept loops or the semaphore, while Katana's listener applies new limits to a running
        /// server. Values below 1 become 1 here.
        /// </summary>
        public void SetRequestProcessingLimits(int maxAccepts, int maxRequests)
        {
            _maxAccepts = Math.Max(1, maxAccepts);
            _maxRequests = Math.Max(1, maxRequests);
        }

        public void SetRequestQueueLimit(long limit)
        {
            _requestQueueLimit = limit;
        }

        internal void Start(IEnumerable<string> urls, AppFunc app, IAppBuilder builder)
        {
            _app = app;
            _builder = builder;
            _requests = new SemaphoreSlim(_maxRequests);
            _listener = CreateListener(urls);
            foreach (var url in urls)
            {
                _listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
                var path = url.Substring(url.IndexOf("://", StringComparison.Ordinal) + 3);
                _pathBases.Add(path.IndexOf('/') < 0 ? string.Empty : Uri.UnescapeDataString(path.Substring(path.IndexOf('/'))).TrimEnd('/'));
            }
            _listener.Start();
            for (var i = 0; i < _maxAccepts; i++)
            {
                Task.Run(AcceptLoop);
            }
        }

        private async Task AcceptLoop()
        {
            while (!_stopping.IsCancellationRequested)
            {
                System.Net.HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                    await _requests.WaitAsync(_stopping.Token);
                }
                catch (Exception)
                {
                    if (_stopping.IsCancellationRequested || !_listener.IsListening)
                    {
                        return;
                    }
                    continue;
                }
                var _ = ProcessAsync(context).ContinueWith(t => _requests.Release());
            }
        }

        private async Task ProcessAsync(System.Net.HttpListenerContext context)
        {
            var request = context.Request;
            var headers = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string key in request.Headers)
            {
                headers[key] = request.Headers.GetValues(key);
            }
            var env = new Dictionary<string, object>(StringComparer.Ordinal);
            var body = new ResponseBodyStream(context.Response, env);
            env["owin.Version"] = "1.0";
            env["owin.RequestProtocol"] = "HTTP/" + request.ProtocolVersion;
            env["owin.RequestMethod"] = request.HttpMethod;
            env["owin.RequestScheme"] = request.Url.Scheme;
            var requestPath = Uri.UnescapeDataString(request.Url.AbsolutePath);
            var pathBase = _pathBases.Where(b => requestPath.StartsWith(b, StringComparison.OrdinalIgnoreCase) && (requestPath.Length == b.Length || requestPath[b.Length] == '/'))
                .OrderByDescending(b => b.Length).FirstOrDefault() ?? string.Empty;
            env["owin.RequestPathBase"] = requestPath.Substring(0, pathBase.Length);
            env["owin.RequestPath"] = requestPath.Length > pathBase.Length ? requestPath.Substring(pathBase.Length) : "/";
            env["owin.RequestQueryString"] = request.Url.Query.TrimStart('?');
            env["owin.RequestHeaders"] = headers;
            env["owin.RequestBody"] = request.InputStream;
            env["owin.ResponseHeaders"] = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            env["owin.ResponseBody"] = body;
            // Every request gets the server's stop token, so it fires only on Dispose and not when
            // a client disconnects. In Katana, owin.CallCancelled is per request and also signals
            // a dropped or aborted client connection.
            env["owin.CallCancelled"] = _stopping.Token;
            env["server.User"] = context.User;
            env["server.RemoteIpAddress"] = request.RemoteEndPoint?.Address.ToString();
            env["server.RemotePort"] = request.RemoteEndPoint?.Port.ToString();
            env["server.LocalIpAddress"] = request.LocalEndPoint?.Address.ToString();
            env["server.LocalPort"] = request.LocalEndPoint?.Port.ToString();
            env["server.IsLocal"] = request.IsLocal;
            env["server.OnSendingHeaders"] = new Action<Action<object>, object>(body.OnSendingHeaders);
            try
            {
                await _app(env);
                body.Complete();
            }
            catch (Exception ex)
            {
                _builder.Write(typeof(OwinHttpListener).FullName, TraceEventType.Error, "Unhandled exception in " + request.HttpMethod + " " + request.Url, ex);
                body.Fail();
            }
            finally
            {
                try
                {
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // the client has gone
                }
            }
        }

        /// <summary>
        /// Mono's HttpListener serves an HTTPS port with the certificate ~/.config/.mono/httplistener/{port}.cer and the key
        /// in {port}.pvk, which Mono 6.8's BoringSSL can't take on arm64; a {port}.pfx beside them (services.sh makes it)
        /// is handed to the listener instead, through Mono's own MonoTlsProviderFactory.CreateHttpListener.
        /// </summary>
        private static System.Net.HttpListener CreateListener(IEnumerable<string> urls)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
            var pfx = urls.Where(url => url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                .Select(url => Path.Combine(folder, new Uri(url).Port + ".pfx")).FirstOrDefault(File.Exists);
            var factory = Type.GetType("Mono.Security.Interface.MonoTlsProviderFactory, Mono.Security");
            return pfx == null || factory == null
                ? new System.Net.HttpListener()
                : (System.Net.HttpListener)factory.GetMethod("CreateHttpListener").Invoke(null, new object[] { new X509Certificate2(pfx, string.Empty), null, null });
        }

        public void Dispose()
        {
            _stopping.Cancel();
            try
            {
                _listener?.Close();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
