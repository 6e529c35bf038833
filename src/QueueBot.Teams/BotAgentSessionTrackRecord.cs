/*
 * Immutable record pairing a bot's SIP URI, an agent and a session number, with value equality
 * over all three fields; the object overload, both operators and GetHashCode all agree with the
 * typed Equals.
 */
using System;
using Chime.Enums;
using QueueBot.Interfaces;

namespace QueueBot.Teams
{
    /// <remarks>
    /// This might someday be a generic record of assigning EX/EU over Chimebot to
    /// a particular SessionID, for a particular
    /// </remarks>
    public class BotAgentSessionTrackRecord : IEquatable<BotAgentSessionTrackRecord>
    {
        public SipUri BotUri { get; }
        public IExpert Agent { get; }
        public int SessionID { get; }


        public BotAgentSessionTrackRecord(SipUri botUri, IExpert agent, int sessionId)
        {
            BotUri = botUri;
            Agent = agent;
            SessionID = sessionId;
        }

        public override string ToString()
        {
            return $"Agent: ({Agent.ID}) {Agent.Uri}, Session: {SessionID}, BotID={BotUri}";
        }

        public bool Equals(BotAgentSessionTrackRecord other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // Static object.Equals tolerates a null BotUri or Agent: two nulls match, one null
            // does not.
            return Equals(BotUri, other.BotUri) && Equals(Agent, other.Agent) && SessionID == other.SessionID;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Exact type check, so a derived-class instance never equals a base-class instance
            // even when all fields match.
            if (obj.GetType() != GetType()) return false;
            return Equals((BotAgentSessionTrackRecord)obj);
        }

        public override int GetHashCode()
        {
            // ReSharper disable NonReadonlyMemberInGetHashCode
            unchecked
            {
                // Hashes the same three fields Equals compares, so equal records give equal
                // hashes; unchecked lets the multiply by 397 wrap on overflow instead of throwing.
                var hashCode = (BotUri != null ? BotUri.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Agent != null ? Agent.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ SessionID;
                return hashCode;
            }
            // ReSharper restore NonReadonlyMemberInGetHashCode
        }

        public static bool operator ==(BotAgentSessionTrackRecord left, BotAgentSessionTrackRecord right)
        {
            // object.Equals gives true when both are null, false when only one is, and otherwise
            // calls the overridden Equals.
            return Equals(left, right);
        }

        public static bool operator !=(BotAgentSessionTrackRecord left, BotAgentSessionTrackRecord right)
        {
            return !Equals(left, right);
        }
    }
}
