// Stand-in for the Microsoft.AspNet.SignalR.Core package (not served here): only the members Chime calls.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNet.SignalR.Infrastructure;
using Microsoft.AspNet.SignalR.Messaging;
using Microsoft.Owin;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR.Hubs
{
    /// <summary>
    /// The SignalR 2 protocol (1.5) for the JavaScript and .NET clients over long polling and server-sent events:
    /// negotiate, connect, reconnect, start, poll, send (hub calls {H, M, A, I} answered {I, R} or {I, E}), abort, ping,
    /// and the generated hub proxies at /hubs. Messages go out as {C: cursor, M: [{H, M, A}]}.
    /// </summary>
    internal class HubDispatcherMiddleware : OwinMiddleware
    {
        private static readonly TimeSpan PollTimeout = TimeSpan.FromSeconds(110);
        private static readonly TimeSpan KeepAlive = TimeSpan.FromSeconds(10);
        private static readonly Regex Callback = new Regex(@"^[A-Za-z_$][\w$\.\[\]]*$");
        private readonly HubConfiguration _configuration;
        private readonly HubConnectionManager _manager = (HubConnectionManager)GlobalHost.ConnectionManager;

        public HubDispatcherMiddleware(OwinMiddleware next, HubConfiguration configuration)
            : base(next)
        {
            _configuration = configuration;
        }

        public override async Task Invoke(IOwinContext context)
        {
            var path = context.Request.Path.ToString().TrimEnd('/').ToLowerInvariant();
            var query = HttpUtility.ParseQueryString(context.Request.QueryString);
            switch (path)
            {
                case "/hubs":
                case "/js":
                    if (_configuration.EnableJavaScriptProxies)
                    {
                        await WriteAsync(context, "application/javascript; charset=UTF-8", ProxyScript(context.Request.PathBase.ToString()));
                        return;
                    }
                    break;
                case "/negotiate":
                    var connection = _manager.Negotiate(context.Request.User?.Identity?.Name);
                    var protocol = query["clientProtocol"];
                    await WriteJsonAsync(context, query, new JObject
                    {
                        ["Url"] = context.Request.PathBase.ToString(),
                        ["ConnectionToken"] = connection.Token,
                        ["ConnectionId"] = connection.Id,
                        ["KeepAliveTimeout"] = 20.0,
                        ["DisconnectTimeout"] = HubConnectionManager.DisconnectTimeout.TotalSeconds,
                        ["ConnectionTimeout"] = PollTimeout.TotalSeconds,
                        ["TryWebSockets"] = false,
                        ["ProtocolVersion"] = Version.TryParse(protocol, out var v) && v >= new Version(1, 2) && v <= new Version(2, 1) ? protocol : "1.5",
                        ["TransportConnectTimeout"] = 5.0,
                        ["LongPollDelay"] = 0.0,
                    });
                    return;
                case "/ping":
                    await WriteJsonAsync(context, query, new JObject { ["Response"] = "pong" });
                    return;
                case "/connect":
                case "/reconnect":
                case "/start":
                case "/poll":
                case "/send":
                case "/abort":
                    await TransportAsync(context, path, query);
                    return;
            }
            await Next.Invoke(context);
        }

        private async Task TransportAsync(IOwinContext context, string path, NameValueCollection query)
        {
            var connection = _manager.ByToken(query["connectionToken"]);
            var longPolling = query["transport"] == "longPolling";
            if (connection == null && longPolling && (path == "/poll" || path == "/reconnect"))
            {
                await WriteJsonAsync(context, query, new JObject { ["D"] = 1 });
                return;
            }
            if (connection == null || connection.UserName != context.Request.User?.Identity?.Name)
            {
                context.Response.StatusCode = connection == null ? 400 : 403;
                await WriteAsync(context, "text/plain", connection == null ? "Unknown connection." : "The user identity cannot change during an active SignalR connection.");
                return;
            }
            var request = new ServerRequest(context);
            var form = context.Request.Method == "POST" ? HttpUtility.ParseQueryString(new StreamReader(context.Request.Body, Encoding.UTF8).ReadToEnd()) : new NameValueCollection();
            connection.LastRequest = request;
            System.Threading.Interlocked.Increment(ref connection.ActiveRequests);
            try
            {
                switch (path)
                {
                    case "/connect":
                        if (!connection.Connected)
                        {
                            try
                            {
                                connection.Hubs = JArray.Parse(query["connectionData"] ?? "[]").Select(h => (string)((JObject)h).GetValue("name", StringComparison.OrdinalIgnoreCase))
                                    .Select(name => _manager.FindHub(name).Key ?? throw new InvalidOperationException("'" + name + "' Hub could not be resolved.")).ToArray();
                            }
                            catch (Exception ex)
                            {
                                context.Response.StatusCode = 500;
                                await WriteAsync(context, "text/plain", ex.Message);
                                return;
                            }
                            connection.Connected = true;
                            var cursor = _manager.Cursor;
                            await _manager.RaiseAsync(connection, request, hub => hub.OnConnected());
                            await ReceiveAsync(context, query, connection, cursor, true);
                        }
                        else
                        {
                            await ReceiveAsync(context, query, connection, _manager.Cursor, true);
                        }
                        break;
                    case "/reconnect":
                        await _manager.RaiseAsync(connection, request, hub => hub.OnReconnected());
                        await ReceiveAsync(context, query, connection, MessageId(query, form), false);
                        break;
                    case "/poll":
                        await ReceiveAsync(context, query, connection, MessageId(query, form), false);
                        break;
                    case "/start":
                        await WriteJsonAsync(context, query, new JObject { ["Response"] = "started" });
                        break;
                    case "/send":
                        await WriteJsonAsync(context, query, await InvokeHubAsync(connection, request, JObject.Parse(form["data"] ?? query["data"])));
                        break;
                    case "/abort":
                        await _manager.Disconnect(connection, true);
                        break;
                }
            }
            finally
            {
                System.Threading.Interlocked.Decrement(ref connection.ActiveRequests);
                connection.Touch();
            }
        }

        private static long MessageId(NameValueCollection query, NameValueCollection form) => long.TryParse(query["messageId"] ?? form["messageId"], out var id) ? id : 0;

        /// <summary>Long polling: one answer with the messages after the cursor (S=1 on connect). Server-sent events: a stream of them with keep-alives.</summary>
        private async Task ReceiveAsync(IOwinContext context, NameValueCollection query, Connection connection, long cursor, bool connect)
        {
            var cancel = context.Request.CallCancelled;
            // Any transport other than server-sent events is answered as long polling in this
            // stub; the package also serves WebSockets and forever frames, which is why negotiate
            // here sends TryWebSockets false.
            if (query["transport"] != "serverSentEvents")
            {
                if (connect)
                {
                    await WriteJsonAsync(context, query, new JObject { ["C"] = cursor.ToString(), ["S"] = 1, ["M"] = new JArray() });
                    return;
                }
                var messages = await connection.WaitAsync(cursor, PollTimeout, cancel);
                await WriteJsonAsync(context, query, connection.Closed ? new JObject { ["D"] = 1 } : Payload(cursor, messages));
                return;
            }
            context.Response.ContentType = "text/event-stream";
            NoCache(context);
            var body = context.Response.Body;
            if (connect)
            {
                await WriteEventAsync(body, "initialized");
                await WriteEventAsync(body, new JObject { ["C"] = cursor.ToString(), ["S"] = 1, ["M"] = new JArray() }.ToString(Formatting.None));
            }
            while (!connection.Closed && !cancel.IsCancellationRequested)
            {
                var messages = await connection.WaitAsync(cursor, KeepAlive, cancel);
                var data = messages.Length > 0 ? Payload(cursor, messages).ToString(Formatting.None) : "{}";
                try
                {
                    await WriteEventAsync(body, data);
                }
                catch (Exception)
                {
                    return;
                }
                cursor = messages.Length > 0 ? messages.Last().Key : cursor;
            }
        }

        private static JObject Payload(long cursor, KeyValuePair<long, JToken>[] messages) => new JObject
        {
            ["C"] = (messages.Length > 0 ? messages.Last().Key : cursor).ToString(),
            ["M"] = new JArray(messages.Select(m => m.Value)),
        };

        private static async Task WriteEventAsync(Stream body, string data)
        {
            var bytes = Encoding.UTF8.GetBytes("data: " + data + "\n\n");
            await body.WriteAsync(bytes, 0, bytes.Length);
            await body.FlushAsync();
        }

        private async Task<JObject> InvokeHubAsync(Connection connection, IRequest request, JObject invocation)
        {
            var hubName = (string)invocation["H"];
            var methodName = (string)invocation["M"];
            var args = invocation["A"] as JArray ?? new JArray();
            // This stub leaves out caller state: the package reads the invocation's S and sends
            // the changed state back as S in the result, while here S is ignored and never
            // returned.
            var result = new JObject { ["I"] = (string)invocation["I"] };
            var hub = _manager.FindHub(hubName);
            var call = hub.Value == null ? null : _manager.HubMethods(hub.Value)
                .Where(m => m.Name.Equals(methodName, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == args.Count)
                .Select(m => new { Method = m, Args = Bind(m, args) }).FirstOrDefault(c => c.Args != null);
            if (call == null)
            {
                result["E"] = hub.Value == null ? "'" + hubName + "' Hub could not be resolved." : "'" + methodName + "' method could not be resolved on hub '" + hubName + "'.";
                return result;
            }
            try
            {
                using (var instance = _manager.CreateHub(hub, connection, request))
                {
                    var value = call.Method.Invoke(instance, call.Args);
                    if (value is Task task)
                    {
                        await task;
                        value = call.Method.ReturnType.IsGenericType ? call.Method.ReturnType.GetProperty("Result").GetValue(task) : null;
                    }
                    if (call.Method.ReturnType != typeof(void) && call.Method.ReturnType != typeof(Task))
                    {
                        result["R"] = value == null ? JValue.CreateNull() : JToken.FromObject(value, HubConnectionManager.Serializer);
                    }
                }
            }
            catch (Exception ex)
            {
                var error = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                System.Diagnostics.Trace.TraceError("SignalR: " + hub.Key + "." + call.Method.Name + " failed: " + error);
                result["E"] = _configuration.EnableDetailedErrors ? error.Message : "There was an error invoking Hub method '" + hub.Key + "." + call.Method.Name + "'.";
            }
            return result;
        }

        private static object[] Bind(MethodInfo method, JArray args)
        {
            try
            {
                return method.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType, HubConnectionManager.Serializer)).ToArray();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private async Task WriteJsonAsync(IOwinContext context, NameValueCollection query, JToken json)
        {
            var callback = _configuration.EnableJSONP && context.Request.Method == "GET" ? query["callback"] : null;
            if (!string.IsNullOrEmpty(callback) && Callback.IsMatch(callback))
            {
                await WriteAsync(context, "application/javascript; charset=UTF-8", callback + "(" + json.ToString(Formatting.None) + ");");
            }
            else
            {
                await WriteAsync(context, "application/json; charset=UTF-8", json.ToString(Formatting.None));
            }
        }

        private static Task WriteAsync(IOwinContext context, string contentType, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.ContentType = contentType;
            context.Response.Headers["Content-Length"] = bytes.Length.ToString();
            NoCache(context);
            return context.Response.Body.WriteAsync(bytes, 0, bytes.Length);
        }

        private static void NoCache(IOwinContext context)
        {
            context.Response.Headers["Cache-Control"] = "no-cache";
            context.Response.Headers["Pragma"] = "no-cache";
            context.Response.Headers["Expires"] = "-1";
        }

        private string ProxyScript(string path)
        {
            var script = new StringBuilder(@"(function ($, window, undefined) {
    ""use strict"";
    if (typeof ($.signalR) !== ""function"") {
        throw new Error(""SignalR: SignalR is not loaded. Please ensure jquery.signalR-x.js is referenced before ~/signalr/js."");
    }
    var signalR = $.signalR;
    function makeProxyCallback(hub, callback) {
        return function () {
            callback.apply(hub, $.makeArray(arguments));
        };
    }
    function registerHubProxies(instance, shouldSubscribe) {
        var key, hub, memberKey, memberValue;
        for (key in instance) {
            if (instance.hasOwnProperty(key) && instance[key].hubName) {
                hub = instance[key];
                for (memberKey in hub.client) {
                    memberValue = hub.client[memberKey];
                    if (hub.client.hasOwnProperty(memberKey) && $.isFunction(memberValue)) {
                        (shouldSubscribe ? hub.on : hub.off).call(hub, memberKey, makeProxyCallback(hub, memberValue));
                    }
                }
            }
        }
    }
    $.hubConnection.prototype.createHubProxies = function () {
        var proxies = {};
        this.starting(function () {
            registerHubProxies(proxies, true);
            if (this._registerSubscribedHubs) {
                this._registerSubscribedHubs();
            }
        }).disconnected(function () {
            registerHubProxies(proxies, false);
        });
");
            foreach (var hub in _manager.Hubs)
            {
                var name = Camel(hub.Key);
                script.AppendFormat("        proxies['{0}'] = this.createHubProxy('{0}');\n        proxies['{0}'].client = {{ }};\n        proxies['{0}'].server = {{\n", name);
                foreach (var method in _manager.HubMethods(hub.Value).Select(m => m.Name).Distinct())
                {
                    script.AppendFormat("            {0}: function () {{\n                return proxies['{1}'].invoke.apply(proxies['{1}'], $.merge([\"{2}\"], $.makeArray(arguments)));\n            }},\n", Camel(method), name, method);
                }
                script.Append("        };\n");
            }
            script.Append("        return proxies;\n    };\n    signalR.hub = $.hubConnection(\"" + path + "\", { useDefaultPath: false });\n    $.extend(signalR, signalR.hub.createHubProxies());\n}(window.jQuery, window));\n");
            return script.ToString();
        }

        private static string Camel(string name) => char.ToLowerInvariant(name[0]) + name.Substring(1);
    }
}
