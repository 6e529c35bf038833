/*
 * Data contract for a chat engine. It adds these to the active and archived expert lists of
 * IExpertPoolData: queue definitions, schedules and text resources looked up by id or URI, expert
 * URIs, priority and availability per queue, table row counts, and the recording of bot
 * deflections and failures.
 */
using DataLayer.DTOs;
using DataLayer.DTOs.Expert;
using DataLayer.DTOs.Queue;
using DataLayer.DTOs.Report;
using System;
using System.Collections.Generic;

namespace DataLayer
{
    public interface IEngineData : IExpertPoolData
	{
		List<string> GetActiveAdministratorEmailAddresses();
	    QueueTextResource GetTextResource(int queueId);
        /// <summary>
        /// Text resources can be fetched by queue id or by queue URI; both overloads return
        /// QueueTextResource.
        /// </summary>
        QueueTextResource GetTextResource(string queueUri);
        bool IsSessionGuidFree(string guid);
        ScheduleRecord GetScheduleForQueue(int queueId);
        List<string> GetExpertUrisForQueue(int queueId);
        int GetPriorityForExpertInQueue(string expertUri, int queueId);
        bool CantReceiveChats(string expertUri, int queueId);
        QueueRecord GetQueueDefinition(int queueId);
        ExpertFormattingData GetExpertNameFormattingData(string queueUri, string expertUri);
        string GetQueueNameByUri(string queueUri);
        int GetExpertAvailabilityInQueue(int expertID, int queueId);
        int GetSeekerNotificationInterval(string queueUri);

        List<RowCount> GetTableRowCounts();

        bool IsAlwaysOn(int queueId);
        List<QueueRecord.QueueRecordExpert> GetAgentInfo(int queueId, List<int> expertIds);

        /// <summary>
        /// Deflections and failures are recorded with the same four values: the queue, the session,
        /// the bot registry id and the bot session's start time, which the parameter name marks as
        /// UTC.
        /// </summary>
        void RecordBotDeflection(int queueID, int sessionID, int botRegistryId, DateTime botSessionStartedUtc);
        void RecordBotFailure(int queueID, int sessionID, int botRegistryId, DateTime botSessionStartedUtc);
    }
}
