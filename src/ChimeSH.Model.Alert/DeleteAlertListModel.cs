/*
 * Request shape for deleting alerts: a queue id and the alerts to delete.
 */
using System.Collections.Generic;
using ChimeSH.Model.Common;

namespace ChimeSH.Model.Alert
{
    public class DeleteAlertListModel
    {
        public int queueid { get; set; }
        public List<DeleteByIdQueueModel> alerts { get; set; }
    }
}
