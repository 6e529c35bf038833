using ChimeSH.Model.Common;
using DataLayer;
using DataLayer.DTOs.Dashboard;
using Nancy;
using Nancy.Security;
using QueueBot.Interfaces;
using QueueBot.Core;
using System.Collections.Generic;
using Newtonsoft.Json;
using Chime.Settings;

namespace ChimeSH.Model
{
    public class QueueChatRoomModel : ModelBase
    {

        public int QueueId { get; private set; }
        public string QueueName { get; private set; }
        public string QueueDescription { get; private set; }
        public List<DashboardQueueExpert> ActiveExperts{ get; private set; }
        public DashboardQueueExpert ThisExpert { get; private set; }

        public List<ChatRoomMessage> ChatMessages { get; private set; }

        public bool ManagersOnly { get; private set; }

        public System.DateTime LoadTimeUTC { get; private set; }

        /// <summary>
        /// managersOnly selects both the member list and the manager-only message history.
        /// </summary>
        public QueueChatRoomModel(Nancy.NancyContext context, int queueId, bool managersOnly)
            : base(context)
        {
            QueueId = queueId;
            ManagersOnly = managersOnly;

            var queueInfo = DashboardData.Instance.GetQueueInfo(queueId);
            QueueName = queueInfo.Name;
            QueueDescription = queueInfo.Description;
            
            ActiveExperts = managersOnly ? QueueChatRooms.ChatRoomHub.GetActiveManagersInQueue(queueId) : QueueChatRooms.ChatRoomHub.GetActiveExpertsInQueue(queueId);

            // ThisExpert stays null when the current login is not in the expert pool.
            var username = ChimeRoleProvider.Username(User);
            var expert = ExpertPool.Instance.GetByLoginName(username);
            if (expert != null) {
                ThisExpert = new DashboardQueueExpert(expert.ExpertDN, expert.ID);
            }

            // Midnight UTC of today rather than the current time, which matches the message cutoff
            // below.
            LoadTimeUTC = System.DateTime.UtcNow.Date;

            // Only messages since UTC midnight are loaded, so at 23:50 UTC that is almost a full
            // day, and at 00:10 it is ten minutes.
            ChatMessages = ChatRoomData.Instance.GetChatRoomMessagesSince(queueId, managersOnly, System.DateTime.UtcNow.Date);
        }
    }
}
