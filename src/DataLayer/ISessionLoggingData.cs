/*
 * Contract for writing a chat session's lifecycle to storage. It creates or updates seeker and
 * session records, logs messages, wait and connected times, expert accepts and declines, state
 * changes and the session's end, and records availability events for agents and queues.
 */
using System;
using Chime.Enums;
using Chime.Utils;
using DataLayer.DTOs;
using DataLayer.DTOs.Expert;
using System.Collections.Generic;
using DataLayer.DTOs.Report;

namespace DataLayer
{
    public interface ISessionLoggingData
    {
        void LogWaitTime(int sessionId, TimeSpan waitTime);
        void LogConnectedTime(int sessionId, TimeSpan connectedTime);
        /// <summary>
        /// Takes a SessionState with both times in one call, beside the separate LogWaitTime and
        /// LogConnectedTime.
        /// </summary>
        void LogSessionWaitConnectedTimes(int sessionId, SessionState sessionState, TimeSpan waitTime,
            TimeSpan connectedTime);
        /// <summary>
        /// LogMessage, LogCreateOrUpdateSeeker and LogCreateSession return an int to the caller,
        /// while the other logging members return nothing.
        /// </summary>
        int LogMessage(int sessionId, string senderUri, string message, bool sentBySeeker);
        int LogCreateOrUpdateSeeker(ISeeker seeker);
        int LogCreateSession(int queueId, string sessionGUID, ISeeker seeker);
        void LogSessionEnd(int sessionId);
        void ClearQuestion(bool clearQuestion, int sessionId, ISeeker seeker);
        /// <summary>
        /// The wait time is nullable, and the reason defaults to ExpertResponse.Accept (3).
        /// </summary>
        void LogExpertAccept(int sessionId, string expertUri, TimeSpan? waitTime, ExpertResponse reason = ExpertResponse.Accept);
        void LogExpertDecline(int sessionId, string expertUri, ExpertResponse declineReason);
        void LogSessionKilledBy(string sessionGuid, int expertId);
        void LogSessionCompletedBy(string sessionGuid, int expertId);
        bool IsSessionOpen(string sessionGuid);
        void LogTryAppendSeekerQuestion(int sessionId, string q);
        /// <summary>
        /// A session state is logged as an int, addressed either by session id or by session guid.
        /// </summary>
        void LogSessionState(int sessionId, int seekerState);
        void LogSessionState(string sessionGuid, int seekerState);


	    /// <summary>
	    /// Logs a single agent's availability change, while LogAvailabilityEventsInQueue takes a
	    /// batch of status-change events.
	    /// </summary>
	    void LogAvailabilityEventForAgentInQueue(int agentId, int queueId, bool becameAvailable);
	    void LogAvailabilityEventsInQueue(IEnumerable<ExpertStatusChangedEventArgs> presenceChanges);

        void LogQueueAvailability(int queueId, bool isAvailable, QueueAvailabilityChangeReason reason);
        void FixTransferredTo();
    }
}
