/*
 * Pairs agent-side monitoring calls, which list monitored sessions and pick one, with a client
 * contract whose callbacks carry session-state and concurrent-chat change events.
 */
using System.Collections.Generic;
using Chime.Enums;
using DataLayer.DTOs.Monitoring;

namespace QueueBot.Interfaces.HubInterfaces
{
    public interface IAgentMonitorHub
    {
        List<MonitorSession> GetQueueMonitoringDetails(int queueId);
        List<MonitorSession> GetAgentMonitoringDetails();

        PickChatResultCode PickSession(AgentPickChatModel args);
    }

    public interface IAgentMonitorHubClient
    {
        void OnSessionUpdate(SessionStateChangedEventArgs args);
        void OnExpertConcurrentChatsChanged(ExpertConcurrentSeekerChangedEventArgs args);
    }
}
