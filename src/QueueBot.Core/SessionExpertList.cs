/*
 * Tracks who is in one chat session: a primary expert, any further experts drawn from the shared
 * expert pool, and participants the pool does not know, stored by URI. AddExpert records each
 * joiner and reports the seat change through the seeker-count callback. The first expert becomes
 * the primary; later experts may start the whisper-agent plugin in the background. RemoveExpert
 * works out from what remains whether the chat ended and who ended it. DisconnectExperts empties
 * the session once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Chime.Enums;
using DataLayer.DTOs;
using log4net;
using QueueBot.Interfaces;
using System.Threading;
using System.Threading.Tasks;


namespace QueueBot.Core
{
    internal class SessionExpertList : ISessionExpertList
    {
        private readonly ISession _session;
        private readonly Action<ExpertConcurrentSeekerChangedEventArgs> _onSeekerCountChanged;
        /// <summary>
        /// Counter used as a one-shot flag; only the call to DisconnectExperts that raises it to 1
        /// does the cleanup.
        /// </summary>
        private volatile int _isDisconnected;
        /// <summary>
        /// Primary expert; it is set only after it has been added to ExpertsInChat.
        /// </summary>
        public IExpert Expert { get; internal set; }

        public HashSet<IExpert> ExpertsInChat { get; } = new HashSet<IExpert>();

        public HashSet<string> NonExpertsInChat { get; } = new HashSet<string>();

        /// <summary>
        /// Process-wide pool shared by every session, used both to resolve URIs to experts and for
        /// session-wide cleanup.
        /// </summary>
        private readonly IExpertPool ExpertPool = QueueBot.Core.ExpertPool.Instance;

        public SessionExpertList(ISession session, Action<ExpertConcurrentSeekerChangedEventArgs> onSeekerCountChanged = null)
        {
            _session = session;
            _onSeekerCountChanged = onSeekerCountChanged;
        }

        /// <summary>
        /// Checks the primary first, then scans the set; null if nobody matches.
        /// </summary>
        public IExpert GetExpert(SipUri uri)
        {
            if (Expert?.Uri == uri)
            {
                return Expert;
            }

            return ExpertsInChat.FirstOrDefault(e => e.Uri == uri);
        }

        public int Count
        {
            get
            {
                // Zero whenever there is no primary, even if experts are still in the set;
                // otherwise the primary is counted too, since it is in the set.
                return Expert == null ? 0 : ExpertsInChat.Count;
            }
        }


        /// <summary>
        /// A null agent leaves only experts with a null Uri excluded. Each call builds a new list
        /// of new SysVarExpert wrappers.
        /// </summary>
        public List<ISysVarExpert> ExceptExpert(ISysVarExpert agent)
        {
            if (Expert == null)
            {
                return new List<ISysVarExpert>();
            }

            return ExpertsInChat.Where(e => e.Uri != agent?.Uri).Select(e => new SysVarExpert(e)).ToList<ISysVarExpert>();
        }

        public List<ISysVarExpert> AllExperts
        {
            get
            {
                if (Expert == null)
                {
                    return new List<ISysVarExpert>();
                }

                return ExpertsInChat.Select(e => new SysVarExpert(e)).ToList<ISysVarExpert>();
            }
        }
        public void DisconnectExperts()
        {
            // Concurrent or repeated calls see values above 1 and return at once, so experts are
            // released only once per session.
            if (Interlocked.Increment(ref _isDisconnected) > 1)
            {
                return;
            }

            try
            {
                foreach (var expert in ExpertsInChat)
                {
                    expert.IncrementCurrentSeekerCount(_onSeekerCountChanged, _session.QueueID, _session.SessionID, ConcurrentChatChangeReason.ChatEnded);
                }
                ExpertsInChat.Clear();

                ExpertPool.ClearAllForSession(_session.SessionID, _onSeekerCountChanged);
            }
            catch (InvalidOperationException ioe)
            {
                // Only InvalidOperationException is caught here, for example the set changing
                // during the loop; other exceptions reach the caller.
                Log.Error($"Session {_session.SessionID} Exception in {ioe.TargetSite.Name}", ioe);
            }
        }

        private static readonly ILog Log = LogManager.GetLogger((System.Reflection.MethodBase.GetCurrentMethod().DeclaringType));


        public bool AddExpert(string expertUri, ExpertResponse reason)
        {
            try
            {
                // Joins are accepted only while the session is Idle or InProgress.
                if (_session.State != SessionState.InProgress && _session.State != SessionState.Idle)
                {
                    Log.Error($"Cannot add agent {expertUri} for reason {reason}, session {_session.SessionID} is in state {_session.State}");
                    return false;
                }

                var expert = ExpertPool.Get(expertUri);

                if (expert == null)
                {
                    Log.Warn($"Session {_session.SessionID} Expert is null");
                    // A URI the pool cannot resolve is kept as a non-expert participant, and the
                    // method then ends by returning false.
                    NonExpertsInChat.Add(expertUri);
                }
                else
                {
                    ExpertsInChat.Add(expert);

                    if (Expert == null)
                    {
                        // The first resolved expert becomes primary and skips the whisper-agent
                        // step below.
                        Expert = expert;

                        expert.IncrementCurrentSeekerCount(_onSeekerCountChanged, _session.QueueID, _session.SessionID, ConcurrentChatChangeReason.ChatJoined);
                        _session.Logger.LogExpertJoin(expert, reason);
                        return true;
                    }

                    expert.IncrementCurrentSeekerCount(_onSeekerCountChanged, _session.QueueID, _session.SessionID, ConcurrentChatChangeReason.ChatJoined);
                    _session.Logger.LogExpertJoin(expert, reason);

                    if (_session.IMQueue.ExtensionManager.HasVirtualAgentType(VirtualAgentType.WhisperAgent))
                    {
                        // Not awaited, so AddExpert returns true at once; any failure is only
                        // logged inside the task.
                        Task.Run(async () => 
                        {
                            try
                            {
                                await _session.IMQueue.ExtensionManager.BrokerIncomingSeekerToPluginManager(
                                    _session, VirtualAgentType.WhisperAgent, _session.GetPreviousSessionState());
                            }
                            catch (Exception ex)
                            {
                                Log.Error($"Session {_session.SessionID} Exception in {ex.TargetSite.Name}: {ex.Message}", ex);
                            }
                        });
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Session {_session.SessionID} Exception in {ex.TargetSite.Name}", ex);
            }
            return false;
        }

        public ConnectionTerminatedEventArgs RemoveExpert(string expertUri)
        {
            // Expert matching ignores case, while NonExpertsInChat.Contains uses the set's own
            // comparer. Count is taken before any branch, so zero means the URI matched no expert.
            var expertToRemove = ExpertsInChat.FirstOrDefault(expert => string.Equals(expert.Uri, expertUri, StringComparison.InvariantCultureIgnoreCase));
            var count = ExpertsInChat.RemoveWhere(expert => string.Equals(expert.Uri, expertUri, StringComparison.InvariantCultureIgnoreCase));
            var foundInNonExperts = NonExpertsInChat.Contains(expertUri);
            // Expert
            if (Expert != null && string.Equals(expertUri, Expert.Uri, StringComparison.InvariantCultureIgnoreCase))
            {
                // Example: primary A and participant B. Removing A leaves {B}, so B becomes
                // primary and null is returned. Removing B later leaves nobody, so ByAgent is
                // returned.
                if (ExpertsInChat.Any() || NonExpertsInChat.Any()) // if there's anybody in the chat *after* we removed expert
                {
                    Log.Debug($"Session {_session.SessionID} Removing expert {Expert.ExpertDN}");
                    Log.Debug($"Session {_session.SessionID} RemoveExpert: Decrementing CurrentSeekerCount for Expert {Expert.ExpertDN} from {Expert.CurrentSeekerCount} to {Expert.CurrentSeekerCount - 1}");
                    Expert.IncrementCurrentSeekerCount(_onSeekerCountChanged, _session.QueueID, _session.SessionID, ConcurrentChatChangeReason.ChatDisconnected);
                    // If only non-experts remain, this becomes null, so Count drops to 0 and
                    // AllExperts is empty.
                    Expert = ExpertsInChat.FirstOrDefault(); // don't return, wait for somebody other than Seeker to leave the chat
                }
                else
                {
                    // The primary left an empty chat, so the agent side ended it; Expert stays
                    // set.
                    return ConnectionTerminatedEventArgs.ByAgent;
                }
            }
            else
            {
                // Participant Expert
                if (expertToRemove != null)
                {
                    Log.Debug($"Session {_session.SessionID} Removing expert {expertToRemove.ExpertDN}");
                    Log.Debug($"Session {_session.SessionID} RemoveExpert: Decrementing CurrentSeekerCount for expertToRemove {expertToRemove.ExpertDN} from {expertToRemove.CurrentSeekerCount} to {expertToRemove.CurrentSeekerCount - 1}");
                    expertToRemove.IncrementCurrentSeekerCount(_onSeekerCountChanged, _session.QueueID, _session.SessionID, ConcurrentChatChangeReason.ChatDisconnected);
                    // The participant was already removed from the set above; the chat goes on.
                    return null;
                }
                // Participant NonExpert
                if (foundInNonExperts)
                {
                    Log.Debug($"Session {_session.SessionID} Removing non-expert participant {expertUri}");
                    NonExpertsInChat.Remove(expertUri);
                    Log.Debug($"Session {_session.SessionID} Expert == null {Expert == null}");
                    Log.Debug($"Session {_session.SessionID} !OtherExperts.Any() {!ExpertsInChat.Any()}");
                    Log.Debug($"Session {_session.SessionID} !NonExperts.Any() {!NonExpertsInChat.Any()}");
                    // Only when the last non-expert leaves a chat with no primary and no experts
                    // is it treated as ended by the agent.
                    if (Expert == null && !ExpertsInChat.Any() && !NonExpertsInChat.Any())
                    {
                        return ConnectionTerminatedEventArgs.ByAgent;
                    }
                }
                // Seeker
                else if (count == 0)
                {
                    // A URI that is neither an expert nor a known non-expert is taken to be the
                    // seeker leaving.
                    return ConnectionTerminatedEventArgs.BySeeker;
                }
            }
            return null;
        }
    }
}
