/*
 * A small SMTP server on loopback that stores each message's DATA text. The constructor starts the
 * listener and an endless accept loop, and each connection is served on its own task. Every
 * command except DATA and QUIT gets "250 ok". DATA lines are gathered up to a lone "." and added
 * to Messages, which tests read from other threads.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Chime.Tests.HealthMonitor
{
    /// <summary>
    /// Accepts mail on 127.0.0.1 and keeps each message's text, so tests can read what Chime mailed.
    /// </summary>
    public sealed class SmtpSink
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free port; Port reads it back once the listener
        /// has started.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public ConcurrentQueue<string> Messages { get; } = new ConcurrentQueue<string>();
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public SmtpSink()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var accepted = await _listener.AcceptTcpClientAsync();
                    // Each connection gets its own task, so one slow client doesn't hold up the
                    // accept loop.
                    _ = Task.Run(() => Serve(accepted));
                }
            });
        }

        private async Task Serve(TcpClient accepted)
        {
            using (var client = accepted)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream))
            using (var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" })
            {
                // A client that speaks before the greeting (the status page's check) reads the greeting and the answer to its EHLO at once
                var first = reader.ReadLineAsync();
                // Waits 200 ms to see whether the client speaks before the greeting.
                var early = await Task.WhenAny(first, Task.Delay(200)) == first;
                // With NewLine set to "\r\n", the early case writes two reply lines in one write:
                // the greeting and the answer to the line already read.
                await writer.WriteLineAsync(early ? "220 sink\r\n250 ok" : "220 sink");
                // In the early case the first line has already been answered, so the loop begins
                // with the next line; otherwise it begins with the first line.
                for (var line = early ? await reader.ReadLineAsync() : await first; line != null && !line.StartsWith("QUIT"); line = await reader.ReadLineAsync())
                {
                    if (!line.StartsWith("DATA"))
                    {
                        await writer.WriteLineAsync("250 ok");
                        continue;
                    }
                    await writer.WriteLineAsync("354 go on");
                    var text = new System.Text.StringBuilder();
                    // A message cut off by a closed connection is still stored, and then the outer
                    // loop ends on the null line.
                    while ((line = await reader.ReadLineAsync()) != "." && line != null)
                    {
                        text.AppendLine(line);
                    }
                    Messages.Enqueue(text.ToString());
                    await writer.WriteLineAsync("250 queued");
                }
                // Sent after QUIT and after the end of the stream alike.
                await writer.WriteLineAsync("221 bye");
            }
        }
    }
}
