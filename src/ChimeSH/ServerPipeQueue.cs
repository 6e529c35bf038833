using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Chime.IPC;
using Chime.IPC.Commands;
using Chime.IPC.Messages;
using Chime.Settings;
using log4net;

namespace ChimeSH
{
    /// <summary>
    /// Chime.exe's end of a queue host's named pipe: commands go out one JSON document per write (sent in order by a
    /// sender thread), messages come in the same way. Messages are read as consecutive JSON documents, so the pipe works
    /// in byte mode too (Unix has no message mode).
    /// </summary>
    public class ServerPipeQueue : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly NamedPipeServerStream _pipe;
        /// <summary>
        /// Commands are queued here and written by a single sender thread, so writes keep their
        /// order and callers never block on the pipe.
        /// </summary>
        private readonly BlockingCollection<IpcCommand> _commands = new BlockingCollection<IpcCommand>();
        private readonly IpcPipeReader _reader;

        public ServerPipeQueue(string pipeName, int queueId)
        {
            QueueId = queueId;
            var mode = Environment.OSVersion.Platform == PlatformID.Win32NT ? PipeTransmissionMode.Message : PipeTransmissionMode.Byte;
            // One server instance, so only one host can connect per pipe name; Asynchronous is
            // needed for WaitForConnectionAsync.
            _pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, mode, PipeOptions.Asynchronous);
            _reader = new IpcPipeReader(_pipe);
            // Background, so it does not keep the process alive; it runs until CompleteAdding ends
            // the consuming loop.
            new Thread(SendCommands) { Name = "IPC Sender Thread " + queueId, IsBackground = true }.Start();
        }

        public int QueueId { get; }

        public bool IsConnected => _pipe.IsConnected;

        public Task WaitForConnectionAsync() => _pipe.WaitForConnectionAsync();

        public void EnqueueCommand(IpcCommand cmd) => _commands.Add(cmd);

        /// <summary>The next message from the queue host; null when the pipe has ended or the message cannot be read.</summary>
        public IpcMessage ReadMessageFromPipe()
        {
            try
            {
                // A read error returns null, the same as the end of the pipe.
                return _reader.Read(IpcMessage.Parse);
            }
            catch (Exception e)
            {
                Log.Error($"Exception reading from the pipe of queue {QueueId}: {e.Message}", e);
                return null;
            }
        }

        private void SendCommands()
        {
            foreach (var cmd in _commands.GetConsumingEnumerable())
            {
                try
                {
                    if (ChimeSettings.Logging.LogIpc)
                    {
                        Log.Debug($"Sending command {cmd.GetType().Name} to queue {QueueId} {cmd.DebugPrint()}\r\n");
                    }
                    var buffer = cmd.ToByteArray();
                    // A failed write is logged and the sender moves on to the next command.
                    _pipe.Write(buffer, 0, buffer.Length);
                    _pipe.Flush();
                }
                catch (Exception e)
                {
                    Log.Error($"Exception sending {cmd.GetType().Name} to queue {QueueId}: {e.Message}", e);
                }
            }
        }

        public void Dispose()
        {
            // After CompleteAdding, EnqueueCommand throws InvalidOperationException.
            _commands.CompleteAdding();
            _pipe.Dispose();
        }
    }
}
