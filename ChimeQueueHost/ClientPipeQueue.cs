/*
 * Sends IpcMessages to a local named pipe server from a background thread and reads IpcCommands
 * back over the same pipe. Callers add messages to a blocking queue, and the thread started in the
 * constructor takes them one at a time and writes each one's byte array to the pipe. Connect has
 * to finish before those writes can reach the server. Dispose closes the queue, waits up to five
 * seconds for the thread, and then disposes the pipe.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Chime.IPC;
using Chime.IPC.Commands;
using Chime.IPC.Messages;
using Chime.Settings;
using log4net;

namespace LyncOnlineQueue
{
    public class ClientPipeQueue: IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly NamedPipeClientStream _pipe;
        /// <summary>
        /// Unbounded queue that EnqueueMessage fills and only the sender thread drains; once
        /// Dispose calls CompleteAdding, further Add calls throw.
        /// </summary>
        private readonly BlockingCollection<IpcMessage> _messages = new BlockingCollection<IpcMessage>();
        private readonly Thread _thread;
        private readonly IpcPipeReader _reader;
        /// <summary>
        /// True from the start of each write until after the drain wait and the one-millisecond
        /// sleep.
        /// </summary>
        private bool _isSending;
        /// <summary>
        /// Static, so one lock serializes sends from every ClientPipeQueue in the process, not just
        /// this instance.
        /// </summary>
        private static readonly object SendLock = new object();
        public bool IsConnected => _pipe.IsConnected;

        /// <summary>
        /// Constructor for our ClientPipeQueue. 
        /// This creates the named pipe client and starts the sender thread; Connect opens the connection.
        /// It henceforth emptys its own IpcMessage queue and submits them to the remote PipeServerStream,
        /// which, hopefully, QueueBot is listening on
        /// </summary>
        public ClientPipeQueue(string pipeName)
        {
            // The "." server name means the local machine, and the Asynchronous option lets
            // Connect await ConnectAsync.
            _pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            _reader = new IpcPipeReader(_pipe);
            // The thread starts before any connection exists; it stays blocked while the queue is
            // empty.
            _thread = new Thread(SendMessages) { Name = "IPC Sender Thread" };
            _thread.Start();
        }

        public async Task Connect()
        {
            await _pipe.ConnectAsync();
            // Reads treat the pipe as a plain byte stream rather than as separate pipe messages.
            _pipe.ReadMode = PipeTransmissionMode.Byte;
        }

        public void Dispose()
        {
            try
            {
                _messages.CompleteAdding();
                // CompleteAdding lets the thread send what is still queued and then leave its
                // loop; if that takes longer than five seconds, the thread is aborted.
                if (!_thread.Join(TimeSpan.FromSeconds(5))) _thread.Abort();
            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name + ": " + e.Message, e);
            }
            finally
            {
                _pipe.Dispose();
            }
        }

        /// <summary>
        /// This function enqueues an IpcMessage to be shipped over to our remote server!
        /// </summary>
        public void EnqueueMessage(IpcMessage msg)
        {
            _messages.Add(msg);
        }

        /// <summary>
        /// This functions emptyies our queue of messages Chime.exe wants to communicate to QueueBot
        /// </summary>
        private void SendMessages()
        {
            try
            {
                // Blocks while the queue is empty and ends only after CompleteAdding and once the
                // queue is empty.
                foreach (var m in _messages.GetConsumingEnumerable())
                {
                    lock (SendLock)
                    {
                        try
                        {
                            _isSending = true;
                            if (ChimeSettings.Logging.LogIpc)
                            {
                                Log.Debug($"Sending message {m.GetType().Name} {m.DebugPrint()}\r\n");
                            }
                            var buffer = m.ToByteArray();
                            _pipe.Write(buffer, 0, buffer.Length);
                        }
                        catch (Exception e)
                        {
                            // A failed write is logged and the loop moves on to the next message,
                            // so one bad message does not stop the sender.
                            Log.Error("Exception in "+e.TargetSite.Name,e);
                        }
                        finally
                        {
                            try
                            {
                                // On Windows NT, blocks until the server has read every byte
                                // written so far.
                                if (Environment.OSVersion.Platform == PlatformID.Win32NT) _pipe.WaitForPipeDrain();
                            }
                            catch (Exception e)
                            {
                                Log.Error("Exception in " + e.TargetSite.Name + ": " + e.Message, e);
                            }

                            if (ChimeSettings.Logging.LogIpc)
                            {
                                Log.Debug("Flushing pipe to Chime.exe");
                            }
                            Thread.Sleep(1);
                            _isSending = false;
                        }

                    }
                }
            }
            catch (ThreadAbortException)
            {
                // Reached when Dispose aborts the thread after its five-second join times out.
                Log.Debug("Shutting down SendMessages thread - closing pipe");
            }
        }

        public IpcCommand ReadCommandFromPipe()
        {
            try
            {
                // Runs on the caller's thread and blocks there; any exception is logged and
                // becomes a null return.
                return _reader.Read(IpcCommand.Parse);
            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name, e);
                return null;
            }
        }
    }
}
