// Stand-in for the Microsoft.AspNet.SignalR.Core package (not served here): only the members Chime calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR.Messaging
{
    /// <summary>One client connection: its hubs, its last request, and the messages it has not fetched yet.</summary>
    internal class Connection
    {
        private readonly List<KeyValuePair<long, JToken>> _messages = new List<KeyValuePair<long, JToken>>();
        private TaskCompletionSource<bool> _signal = new TaskCompletionSource<bool>();

        public Connection(string id, string token, string userName)
        {
            Id = id;
            Token = token;
            UserName = userName;
            LastSeen = DateTime.UtcNow;
        }

        public string Id { get; }

        public string Token { get; }

        public string UserName { get; }

        public string[] Hubs { get; set; } = new string[0];

        public bool Connected { get; set; }

        public bool Closed { get; private set; }

        public IRequest LastRequest { get; set; }

        public DateTime LastSeen { get; private set; }

        public int ActiveRequests;

        public void Touch() => LastSeen = DateTime.UtcNow;

        public void Add(long id, JToken message, int bufferSize)
        {
            TaskCompletionSource<bool> signal;
            lock (_messages)
            {
                _messages.Add(new KeyValuePair<long, JToken>(id, message));
                if (_messages.Count > bufferSize)
                {
                    _messages.RemoveRange(0, _messages.Count - bufferSize);
                }
                signal = _signal;
                _signal = new TaskCompletionSource<bool>();
            }
            signal.TrySetResult(true);
        }

        public void Close()
        {
            Closed = true;
            lock (_messages)
            {
                _signal.TrySetResult(true);
            }
        }

        /// <summary>The messages after the cursor (dropping those up to it), waiting up to the timeout for one to come.</summary>
        public async Task<KeyValuePair<long, JToken>[]> WaitAsync(long after, TimeSpan timeout, CancellationToken cancel)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (true)
            {
                Task signal;
                lock (_messages)
                {
                    _messages.RemoveAll(m => m.Key <= after);
                    if (_messages.Count > 0 || Closed)
                    {
                        return _messages.ToArray();
                    }
                    signal = _signal.Task;
                }
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || cancel.IsCancellationRequested)
                {
                    return new KeyValuePair<long, JToken>[0];
                }
                await Task.WhenAny(signal, Task.Delay(left, cancel)).ConfigureAwait(false);
            }
        }
    }
}
