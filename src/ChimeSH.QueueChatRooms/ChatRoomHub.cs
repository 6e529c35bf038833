using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using DataLayer;
using DataLayer.DTOs.Alert;
using DataLayer.DTOs.Dashboard;
using DataLayer.DTOs.Queue;
using log4net;
using Microsoft.AspNet.SignalR;
using Newtonsoft.Json;
using Nancy.Helpers;
using QueueBot.Core;
using QueueBot.Interfaces;

namespace ChimeSH.QueueChatRooms
{
    public class ChatRoomHub : Hub
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly ConcurrentDictionary<int, HashSet<ExpertChatRoomConnection>> QueueExpertInChatRoom = new ConcurrentDictionary<int, HashSet<ExpertChatRoomConnection>>();
        private static readonly ConcurrentDictionary<int, HashSet<ExpertChatRoomConnection>> QueueManagerInChatRoom = new ConcurrentDictionary<int, HashSet<ExpertChatRoomConnection>>();
        
        /// <summary>
        /// Get a list of chat room experts per queue
        /// </summary>
        /// <param name="queueId">Queue ID</param>
        public static List<DashboardQueueExpert> GetActiveExpertsInQueue(int queueId)
        {
            return ActiveUsersInQueue(queueId, QueueExpertInChatRoom);
        }
        
        /// <summary>
        /// Get a list of manager chat room experts per queue
        /// </summary>
        /// <param name="queueId">Queue ID</param>
        public static List<DashboardQueueExpert> GetActiveManagersInQueue(int queueId)
        {
            return ActiveUsersInQueue(queueId, QueueManagerInChatRoom);
        }
        
        /// <summary>
        /// Get a list of experts from the input connectionMap
        /// </summary>
        /// <param name="queueId">Queue ID</param>
        /// <param name="connectionMap">The type of room to get users from</param>
        private static List<DashboardQueueExpert> ActiveUsersInQueue (int queueId, IDictionary<int, HashSet<ExpertChatRoomConnection>> connectionMap)
        {
            if (connectionMap.ContainsKey(queueId))
            {
                // Get a list of distinct loginNames on the line
                var loginNames = connectionMap[queueId].Select(e => e.LoginName).Distinct().ToList();
                
                // Build our list of experts
                var retVal = new List<DashboardQueueExpert>();
                foreach (var loginName in loginNames)
                {
                    var expert = ExpertPool.Instance.GetByLoginName(loginName);
                    if (expert != null)
                    {
                        retVal.Add(new DashboardQueueExpert(expert.ExpertDN, expert.ID));
                    }
                }

                return retVal;
            }
            return new List<DashboardQueueExpert>();
        }
        
        /// <summary>
        /// Method is called when a client connects to the hub
        /// </summary>
        public override Task OnConnected()
        {
            Log.Debug("OnConnected!");
            // Get connection parameters
            var expertName = Context.QueryString["expertName"];
            var managerRoom = Convert.ToBoolean(Context.QueryString["managerRoom"]);
            var connectionId = Context.ConnectionId; // unique hub connection ID

            // Add the expert to the chat room
            if (int.TryParse(Context.QueryString["queueId"], out int queueId)
                && !string.IsNullOrEmpty(expertName))
            {
                var expertChatRoomConnection = new ExpertChatRoomConnection
                {
                    ConnectionId = connectionId,
                    LoginName = expertName
                };
                Log.Info($"\n\tOnConnected: Expert: {expertName}\tConnectionID: {connectionId}\tManagerRoom: {managerRoom}");
                ConnectExpertToChatRoom(queueId, expertName, expertChatRoomConnection, !managerRoom ? QueueExpertInChatRoom : QueueManagerInChatRoom);
            }

            return base.OnConnected();
        }

        /// <summary>
        /// Adds an expert to a chat room
        /// </summary>
        /// <param name="queueId">Queue ID</param>
        /// <param name="expertName">expert login name</param>
        /// <param name="expertChatRoomConnection">Object containing connection data for expert</param>
        /// <param name="connectionMap">Chat room to add user to, manager or queue expert chat room</param>
        private void ConnectExpertToChatRoom(int queueId, string expertName, ExpertChatRoomConnection expertChatRoomConnection, IDictionary<int, HashSet<ExpertChatRoomConnection>> connectionMap)
        {
            lock (connectionMap)
            {
            if (!connectionMap.ContainsKey(queueId))
            {
                connectionMap[queueId] = new HashSet<ExpertChatRoomConnection>();
            }
            // Notify the chat room that someone has come online (because this will be their first connection to the chat room)
            // Notice this has to be before we add them to the chat room list
            // Because if we add them first, then they will be included in the count, which they shouldn't be as they aren't "joining"
            var expert = ExpertPool.Instance.GetByLoginName(expertName);
            if (expert != null && connectionMap[queueId].All(qe => qe.LoginName != expertName))
            {
                var expertDN = expert.ExpertDN;
                var expertId = expert.ID;
                // Get a list of the connection IDs that are currently in the chat room
                var connectedUsers = connectionMap[queueId].Select(qe => qe.ConnectionId).ToList();
                Clients.Clients(connectedUsers).ExpertJoined(expertId, expertDN);
            }

            connectionMap[queueId].Add(expertChatRoomConnection);
            }
        }
        
        /// <summary>
        /// Method is called when a client disconnects from the hub
        /// </summary>
        /// <param name="stopCalled">Indicator of whether the expert pressed the logout button, unused</param>
        public override Task OnDisconnected(bool stopCalled)
        {
            Log.Debug("OnDisconnected!");
            var expertName = Context.QueryString["expertName"];
            var managerRoom = Convert.ToBoolean(Context.QueryString["managerRoom"]);
            var connectionId = Context.ConnectionId;
            
            // Remove the expert from the chat room
            if (int.TryParse(Context.QueryString["queueId"], out int queueId)
                && !string.IsNullOrEmpty(expertName))
            {
                Log.Info($"\n\tOnDisconnected: Expert: {expertName}\tConnectionID: {connectionId}\tManagerRoom: {managerRoom}");
                DisconnectExpertFromChatRoom(queueId, connectionId, expertName, !managerRoom ? QueueExpertInChatRoom : QueueManagerInChatRoom);
            }
            return base.OnDisconnected(stopCalled);
        }
        
        /// <summary>
        /// Removes an expert from a chat room
        /// </summary>
        /// <param name="queueId">Queue ID</param>
        /// <param name="connectionId">unique connection ID spanning connections to the hub</param>
        /// <param name="expertName">expert login name</param>
        /// <param name="connectionMap">Chat room to remove user from, manager or queue expert chat room</param>
        private void DisconnectExpertFromChatRoom(int queueId, string connectionId, string expertName, IDictionary<int, HashSet<ExpertChatRoomConnection>> connectionMap)
        {
            lock (connectionMap)
            {
            // Remove the expert's connection ID from the list of connections in the queue
            if (connectionMap.ContainsKey(queueId))
            {
                connectionMap[queueId].RemoveWhere(qe => qe.ConnectionId == connectionId);
            }
            
            // Notify the chat room that someone has offline (because this is the last connection to the chat room)
            // Notice this has to be after to remove the expert login name from the list of connected users
            // We have remove it, because that list is the list of users used in the count
            var expert = ExpertPool.Instance.GetByLoginName(expertName);
            if (expert != null && connectionMap.ContainsKey(queueId))
            {
                var expertDN = expert.ExpertDN;
                var expertId = expert.ID;
                // Get a list of the connection IDs that are currently in the chat room
                var connectedUsers = connectionMap[queueId].Select(qe => qe.ConnectionId).ToList();
                
                // check if the expert is signed in to the chat room using another connection ID
                if (connectionMap[queueId].All(qe => qe.LoginName != expertName))
                {
                    Clients.Clients(connectedUsers).ExpertLeft(expertId, expertDN);
                }
            }
            }
        }
        
        /// <summary>
        /// Triggered when a connected client calls 'SendMessage' on the server
        /// </summary>
        /// <param name="message">Message to broadcast</param>
        public void SendMessage(string message)
        {
            // Get connection params
            var connectionId = Context.ConnectionId;
            var expertName = Context.QueryString["expertName"];
            var managerRoom = Convert.ToBoolean(Context.QueryString["managerRoom"]); // expert is asking a manager a question
            
            if (int.TryParse(Context.QueryString["queueId"], out int queueId))
            {
                Log.Info($"Received message:\n\t{message}\n\tfrom: {expertName} ({connectionId})\tManagerRoom: {managerRoom}");
                
                var timestamp = DateTime.UtcNow;
                int expertId = -1;
                var expertDN = "Unknown!";
                var expert = ExpertPool.Instance.GetByLoginName(expertName);
                if(expert != null)
                {
                    expertDN = expert.ExpertDN;
                    expertId = expert.ID;
                }

                // Post the chat message to the DB
                var chat = new ChatRoomMessage
                {
                    ExpertID = expertId,
                    ExpertDN = expertDN,
                    Message = message,
                    Timestamp = timestamp
                };
                ChatRoomData.Instance.PostChat(queueId, managerRoom, chat);
                
                // Broadcast chat messages to all connected users
                message = HttpUtility.HtmlEncode(message);
                if (!managerRoom && QueueExpertInChatRoom.ContainsKey(queueId))
                {
                    var connectedUsers = QueueExpertInChatRoom[queueId].Select(qe => qe.ConnectionId).ToList();
                    Clients.Clients(connectedUsers).SendMessageToClient(message, expertDN, expertId, timestamp.ToString("o"));
                } 
                else if(managerRoom && QueueManagerInChatRoom.ContainsKey(queueId))
                {
                    var connectedUsers = QueueManagerInChatRoom[queueId].Select(qe => qe.ConnectionId).ToList();
                    Clients.Clients(connectedUsers).SendMessageToClient(message, expertDN, expertId, timestamp.ToString("o"));
                }
            }
        }
        
        private void HuddleResponse(string response, string connectionID)
        {
            try
            {
                Clients.Client(connectionID).huddleResponse(response);
            }
            catch (Exception ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
            }
        }

        public void SendHuddleRequest(string message, int senderID)
        {
            try
            {
                var managerRoom = Convert.ToBoolean(Context.QueryString["managerRoom"]);
                if (!int.TryParse(Context.QueryString["queueId"], out int queueId))
                {
                    HuddleResponse("Error obtaining Queue ID", Context.ConnectionId);
                    return;
                }
                if (ExpertPool.Instance.GetByLoginName(ChimeRoleProvider.Username(Context.User))?.ID != senderID)
                {
                    HuddleResponse("Error: a huddle can only be requested in your own name", Context.ConnectionId);
                    return;
                }
            
                var baseUrl = Chime.Settings.ChimeSettings.WebServer.GetFQDN();
                var chatLocation = $"{Context.Request.Url.Scheme}://{baseUrl}/Chime/home/{(managerRoom ? "managerroom": "ChatRoom")}/{queueId}";
                var memo = $"{DataLayer.ExpertData.Instance.GetExpertDisplayName(senderID)} is requesting a Chime Huddle in the chat room {chatLocation}\n{message}";
            
                // Get recipient User First, attempt to find a queue manager
                var recipients = QueueData.Instance.GetExpertsInQueue(queueId);
                if (managerRoom)
                {
                    recipients = recipients.Where(m => m.isManager == true).ToList();
                }
            
                var alert = new EnhancedAlertModel
                {
                    QueueId = queueId,
                    DeliveryDate = DateTime.UtcNow,
                    ExpirationDate = DateTime.UtcNow.AddHours(2),
                    IsHighPriority = true,
                    Recipients = recipients.Select(r => new AlertRecips { Value = r.uri}).ToList(),
                    SendEmailOnExpiration = false,
                    Contents = new List<AlertContentModel>
                    {
                        new AlertContentModel($"Huddle up! - {message}", memo)
                    }
                };
                AlertData.Instance.PostAlert(alert, DataLayer.ExpertData.Instance.GetExpertUri(senderID));
                HuddleResponse("Huddle invite sent", Context.ConnectionId);
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite}", ex);
                HuddleResponse($"Error: {ex.Message}", Context.ConnectionId);
            }
        }
    }
}
