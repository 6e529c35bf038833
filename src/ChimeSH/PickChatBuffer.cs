using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Chime.IPC.Messages;

namespace ChimeSH
{
    /// <summary>Pairs the results of pick-chat commands, which come back from the queue hosts as messages, with the requests waiting for them.</summary>
    public class PickChatBuffer
    {
        private readonly ConcurrentDictionary<Guid, TaskCompletionSource<PickChatResult>> _results = new ConcurrentDictionary<Guid, TaskCompletionSource<PickChatResult>>();

        /// <summary>
        /// Creating the entry before the command goes out means a result arriving before
        /// WaitForResult is called is kept in the same completion source.
        /// </summary>
        public void AddItem(Guid operationId) => Get(operationId);

        public void SetResult(PickChatResult result) => Get(result.OperationID).TrySetResult(result);

        /// <summary>Waits up to the timeout for the operation's result and forgets the operation.</summary>
        public bool WaitForResult(Guid operationId, int timeoutSeconds, out PickChatResult result)
        {
            var pending = Get(operationId);
            var done = pending.Task.Wait(TimeSpan.FromSeconds(timeoutSeconds));
            // The entry is removed whether the wait succeeded or timed out.
            _results.TryRemove(operationId, out _);
            result = done ? pending.Task.Result : null;
            return done;
        }

        /// <summary>
        /// Whichever of AddItem, SetResult or WaitForResult runs first creates the entry; later
        /// calls for the same id share it.
        /// </summary>
        private TaskCompletionSource<PickChatResult> Get(Guid operationId) => _results.GetOrAdd(operationId, id => new TaskCompletionSource<PickChatResult>());
    }
}
