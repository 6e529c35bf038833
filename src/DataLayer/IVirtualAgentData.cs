/*
 * Contract for virtual agent storage: creating, looking up, updating and enabling or disabling
 * agents, reading and setting their timeouts, and listing them. It also covers choosing which
 * registered bots a queue uses and setting the queue's bot stage. UpdateVirtualAgent also receives
 * a StringBuilder from the caller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DataLayer.DTOs;
using DataLayer.DTOs.Queue;

namespace DataLayer
{
    public interface IVirtualAgentData
    {
        int CreateVirtualAgent(VirtualAgentProps vaData);
        int GetVirtualAgentID(VirtualAgentProps vaData);
        VirtualAgentProps GetVirtualAgent(int vaId);
        void UpdateVirtualAgent(int vaId, VirtualAgentProps vaProps, StringBuilder sb);
        void SetVirtualAgentStatus(int virtualAgentID, bool status);
        QueueVirtualAgents GetEnabledVirtualAgentsForQueue(int queueId);
        List<ChimeVirtualAgent> GetVirtualAgentList();
        List<ChimeVirtualAgentTable> GetVirtualAgentTable();
        int GetVirtualAgentTimeout(int vaId);
        void SetVATimeout(int vaId, int timeout);
        List<BotRegistryInfo> GetAvailableBots();
        void RemoveAllBotsFromQueue(int queueId);
        void AddBot(int queueId, int userId, DateTime creationTime, BotRegistryInfo info);
        void SetBotStage(int queueId, BotStage stage);
    }
}
