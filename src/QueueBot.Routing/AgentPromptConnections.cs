/*
 * Tracks at most one pending agent connection prompt per session ID in a concurrent dictionary, so
 * prompts can be added, looked up, removed and swept for expired accept deadlines from several
 * threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace QueueBot.Routing
{
    public class AgentPromptConnections
    {
        private readonly ConcurrentDictionary<int, ConnectAgentArgs> _activeAgentConnections =
            new ConcurrentDictionary<int, ConnectAgentArgs>();

        public IEnumerable<ConnectAgentArgs> TimedOutPrompts()
        {
            // A prompt counts as timed out once the current UTC time passes its AcceptTimeout;
            // ToList takes a snapshot so callers can remove the returned prompts while iterating.
            return _activeAgentConnections.Values.Where(s => DateTime.UtcNow > s.AcceptTimeout).ToList();
        }

        public void RemoveAgentPrompt(ConnectAgentArgs args)
        {
            _activeAgentConnections.TryRemove(args.Session.SessionID, out _);
        }

        public bool TryGetAgentPrompt(int sessionId, out ConnectAgentArgs args)
        {
            return _activeAgentConnections.TryGetValue(sessionId, out args);
        }

        public void AddPrompt(ConnectAgentArgs connectAgentArgs)
        {
            // A second prompt for the same session replaces the first instead of failing.
            _activeAgentConnections.AddOrUpdate(connectAgentArgs.Session.SessionID,
                (i) =>
                {
                    return connectAgentArgs;
                },
                (i, args) =>
                {
                    return connectAgentArgs;
                });
        }
    }
}
