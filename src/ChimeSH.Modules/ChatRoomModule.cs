/*
 * Registers three authenticated GET routes for a queue's chat room. Two routes render the same
 * QueueChatRoom view and differ only in the manager flag they pass to QueueChatRoomModel and the
 * MaxRolePermissions level they require. The third route returns that model as JSON and takes the
 * flag from the URL. Each handler calls RequiresMSOwinAuthentication first. It then passes the
 * model-building lambda through MinRoleInQueueView or MinRoleInQueueJson, with the queue id and
 * permission level, and wraps the result in TryCatchView or TryCatchJson2.
 */
using System.Security.Claims;
using System.Security.Principal;
using Chime.Enums;
using ChimeSH.Model;
using DataLayer;
using log4net;
using Nancy;
using Nancy.Security;

namespace ChimeSH.Modules
{
    public class ChatRoomModule : NancyModule
    {
        public ChatRoomModule()
        {
            Get["/Home/ChatRoom/{queueId}"] = QueueChatRoom;
            Get["/Home/ManagerRoom/{queueId}"] = QueueManagerChatRoom;
            Get["/Home/ChimeChatRoom/{managerRoom}/{queueID}"] = QueueChatInfo;
        }

        private object QueueChatRoom(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            int queueId = parameters.queueId;

            // The regular room asks for READONLY and builds the model with the manager flag set to
            // false.
            return this.TryCatchView((object) parameters, this.MinRoleInQueueView(queueId, MaxRolePermissions.READONLY, p =>
            {
                return View["Views/Home/QueueChatRoom", (object) new QueueChatRoomModel(Context, queueId, false)];
            }));
        }

        private object QueueManagerChatRoom(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            int queueId = parameters.queueId;

            // The manager room needs CHAT, a different level from the regular room, and builds the
            // model with the manager flag set to true.
            return this.TryCatchView((object) parameters, this.MinRoleInQueueView(queueId, MaxRolePermissions.CHAT, p =>
            {
                return View["Views/Home/QueueChatRoom", (object) new QueueChatRoomModel(Context, queueId, true)];
            }));
        }

        private object QueueChatInfo(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            // This route's segment is spelled queueID, so it is read under that name.
            int queueId = parameters.queueID;
            bool managerRoom = parameters.managerRoom;

            // The required level follows the flag: true needs CHAT and false needs READONLY, the
            // same pairing the two view routes use.
            return this.TryCatchJson2((object) parameters, this.MinRoleInQueueJson(queueId, managerRoom ? MaxRolePermissions.CHAT : MaxRolePermissions.READONLY, p =>
            {
                return NancyUtils.JsonResponse(new QueueChatRoomModel(Context, queueId, managerRoom));
            }));
        }
    }
}
