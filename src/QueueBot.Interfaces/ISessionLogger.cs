/*
 * Contract for recording a session's events: its start, seeker and expert messages, expert joins
 * and declines with their response, appended seeker questions and state changes.
 */
using Chime.Enums;
using DataLayer.DTOs;
using DataLayer.Eventing;

namespace QueueBot.Interfaces
{
    public interface ISessionLogger
    {
        void LogExpertMessage(MessageReceivedEventArgs e);
        void LogSeekerMessage(MessageReceivedEventArgs e);
        void LogSessionStart();
        void LogExpertJoin(IExpert expert, ExpertResponse reason);
        void LogExpertDecline(IExpert expert, ExpertResponse declineReason);
        void LogAppendSeekerQuestion(string seekerMsg);
        void LogSessionState(SessionState seekerState);
    }
}
