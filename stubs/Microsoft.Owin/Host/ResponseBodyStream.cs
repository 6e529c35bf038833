// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web;

namespace Microsoft.Owin.Host.HttpListener
{
    /// <summary>owin.ResponseBody: before the first byte goes out it runs the OnSendingHeaders callbacks (last registered first) and sends status and headers.</summary>
    internal class ResponseBodyStream : Stream
    {
        private readonly HttpListenerResponse _response;
        private readonly IDictionary<string, object> _env;
        private readonly List<KeyValuePair<Action<object>, object>> _callbacks = new List<KeyValuePair<Action<object>, object>>();
        private bool _committed;

        public ResponseBodyStream(HttpListenerResponse response, IDictionary<string, object> env)
        {
            _response = response;
            _env = env;
        }

        public void OnSendingHeaders(Action<object> callback, object state)
        {
            if (_committed)
            {
                throw new InvalidOperationException("The headers have been sent.");
            }
            _callbacks.Add(new KeyValuePair<Action<object>, object>(callback, state));
        }

        public void Complete() => Commit(true);

        public void Fail()
        {
            if (!_committed)
            {
                _committed = true;
                _response.StatusCode = 500;
                _response.ContentLength64 = 0;
            }
        }

        private void Commit(bool complete = false)
        {
            if (_committed)
            {
                return;
            }
            for (var i = _callbacks.Count - 1; i >= 0; i--)
            {
                _callbacks[i].Key(_callbacks[i].Value);
            }
            _committed = true;
            var status = _env.TryGetValue("owin.ResponseStatusCode", out var code) && code is int c ? c : 200;
            _response.StatusCode = status;
            _response.StatusDescription = _env.TryGetValue("owin.ResponseReasonPhrase", out var reason) && reason is string r ? r : HttpWorkerRequest.GetStatusDescription(status);
            var chunked = false;
            foreach (var header in (IDictionary<string, string[]>)_env["owin.ResponseHeaders"])
            {
                var value = string.Join(",", header.Value);
                switch (header.Key.ToLowerInvariant())
                {
                    case "content-length":
                        _response.ContentLength64 = long.Parse(value);
                        break;
                    case "content-type":
                        _response.ContentType = value;
                        break;
                    case "transfer-encoding":
                        chunked = _response.SendChunked = value.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0;
                        break;
                    case "connection":
                        _response.KeepAlive = !value.Equals("close", StringComparison.OrdinalIgnoreCase);
                        break;
                    case "keep-alive":
                        break;
                    default:
                        foreach (var v in header.Value)
                        {
                            _response.Headers.Add(header.Key, v);
                        }
                        break;
                }
            }
            if (complete && !chunked && !((IDictionary<string, string[]>)_env["owin.ResponseHeaders"]).ContainsKey("Content-Length"))
            {
                _response.ContentLength64 = 0;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            Commit();
            _response.OutputStream.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            Commit();
            _response.OutputStream.Flush();
        }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
