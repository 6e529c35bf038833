/*
 * Lists one queue's monitored sessions and acts on a single session identified by its GUID string,
 * with updates reaching clients through the callback interface.
 */
using System.Collections.Generic;
using Chime.Enums;
using DataLayer.DTOs.Monitoring;

namespace QueueBot.Interfaces.HubInterfaces
{
    public interface IQueueMonitorHub
    {
        List<MonitorSession> GetQueueMonitoringDetails(int queueId);
        PickChatResultCode PickSession(string sessionGuid);
        /// <summary>
        /// Returns only a bool, unlike picking, which returns a result code.
        /// </summary>
        bool KillSession(string sessionGuid);
        bool CompleteSession(string sessionGuid);
    }

    public interface IQueueMonitorHubClient
    {
        void OnSessionUpdate(SessionStateChangedEventArgs args);
    }
}
