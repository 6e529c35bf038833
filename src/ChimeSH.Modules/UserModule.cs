/*
 * Returns the signed-in user's profile and their highest role in a queue, and sets an agent's
 * presence. A login name found in ExpertPool is reported as an agent. Any other name is reported
 * as a guest, and that guest's display name may come from the identity claims.
 */
using log4net;
using Nancy;
using Newtonsoft.Json;
using QueueBot.Core;
using QueueBot.Interfaces;
using System;
using System.Reflection;
using System.Security.Claims;
using ChimeSH.Model;
using ChimeSH.Model.User;
using ChimeSH.Model.Utility;
using Nancy.Security;
using Nancy.Responses;
using Chime.DirectoryServices;
using Chime;
using Chime.Utils;

namespace ChimeSH.Modules
{
    public class UserModule : NancyModule
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public UserModule() : base("/User")
        {
            Get["/"] = a => { return this.TryCatchJson2((object)a, p => GetUser(p)); };
            // The {queue:int} constraint matches only integer segments, so /User/Role/7 passes 7
            // as the queue id.
            Get["/Role/{queue:int}"] = a => this.TryCatchJson2((object)a, p => NancyUtils.JsonResponse(ChimeRoleProvider.GetMaximumRoleForUserInQueue(NancyUtils.GetUsername(Context), p.queue) ) );
            Post["/me/presence"] = SetPresence;
        }

        private object GetUser(object parameters)
        {
            string username = NancyUtils.GetUsername(Context);
            if (string.IsNullOrEmpty(username))
            {
                // A missing username is answered with Nancy's EnhanceYourCalm status rather than a
                // plain authorization failure.
                return this.FailureResponse("Authorization has expired").WithStatusCode(HttpStatusCode.EnhanceYourCalm);
            }

            QueueBot.Interfaces.IExpert expert = ExpertPool.Instance.GetByLoginName(username);

            UserData user;
            if (expert != null)
            {
                user = UserData.FromAgent(expert);
                return NancyUtils.JsonResponse(user);
            }

            // Guest path: the claims identity is consulted only when the stored seeker record has
            // no email.
            user = UserData.FromGuest(username);
            SeekerInformation seekerInformation = new SeekerInformation(username);
            if (string.IsNullOrEmpty(seekerInformation.email))
            {
                ClaimsIdentity userObject = NancyUtils.GetUser(Context) as ClaimsIdentity;
                if (userObject != null)
                {
                    seekerInformation = new SeekerInformation(userObject);
                    // First and last name are joined and trimmed, so a guest with only a first
                    // name gets just that name; when both are empty the default guest name is
                    // kept.
                    user.DisplayName = (!string.IsNullOrEmpty(seekerInformation.firstName) || !string.IsNullOrEmpty(seekerInformation.lastName)) ? (seekerInformation.firstName + " " + seekerInformation.lastName).Trim() : user.DisplayName;
                }
            }

            return NancyUtils.JsonResponse(user);
        }

        public object SetPresence(object args)
        {
            return this.TryCatchJson2(args, this.BindModel<SetPresenceModel>((SetPresenceModel model, dynamic o) =>
            {
                var username = NancyUtils.GetUsername(Context);
                var expert = QueueBot.Core.ExpertPool.Instance.GetByLoginName(username);
                if (expert != null)
                {
                    // The reply reports the presence state read back from the agent after the
                    // change, not the value that was requested.
                    expert.SetPresenceForAgent(model.Presence, true);
                    return NancyUtils.JsonResponse(new { success = expert.PresenceState.ToString() });
                }
                // Only logins found in ExpertPool can set presence; any other user gets this
                // failure.
                return this.FailureResponse("No user found");
            }));
        }
    }
}
