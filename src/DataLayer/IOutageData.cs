/*
 * Contract for creating, listing, resolving and deleting queue outages, either one at a time or by
 * a list of ids.
 */
using DataLayer.DTOs;
using DataLayer.DTOs.Outage;
using System.Collections.Generic;

namespace DataLayer
{
    public interface IOutageData
    {
        /// <summary>
        /// The creator is passed as a separate creatorSip string beside the model.
        /// </summary>
        void CreateOutage(CreateOutageModel model, string creatorSip);

        List<QueueOutage> GetOutagesForQueue(int queueId);
        List<QueueOutage> GetAllOutages();

        void MarkResolved(MarkOutageModel model);
        void DeleteOutage(int outageID);
        void DeleteOutages(List<int> outages);
        List<QueueOutage> GetActiveOutagesInQueue(int queueId);
        QueueOutage GetOutage(int outageID);
    }
}
