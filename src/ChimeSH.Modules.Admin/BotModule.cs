/*
 * Provides admin endpoints that list, read, create, update, validate and delete bot registrations
 * held by AdminData. Create, update and validate bind a BotRegistryInfo from the request. Update
 * and delete then push each returned queue id to IpcPipes so those queues refresh their virtual
 * agents. Validation makes a live Direct Line call with the supplied secret.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web;
using System.Web.UI;
using DataLayer;
using DataLayer.DTOs;
using log4net;
using Nancy;
using Nancy.ModelBinding;
using Microsoft.Bot.Connector.DirectLine;
using Chime.Enums;

namespace ChimeSH.Modules.Admin
{
    public class BotModule : NancyModule
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        public BotModule()
        {
            Get["/Admin/bots"] = AllBots;
            Get["/Admin/Bots/{botId}"] = GetBot;
            Post["/Admin/bots"] = NewBot;
            // Nancy scores literal segments above captures, so a POST to /Admin/bots/validate goes
            // to ValidateBot rather than to this {Id} route.
            Post["/Admin/bots/{Id}"] = UpdateBot;
            Post["/Admin/bots/validate"] = ValidateBot;
            Delete["/Admin/bots/{botId}"] = DeleteBot;
        }

        private object ValidateBot(dynamic arg)
        {
            return this.TryCatchJson2((object)arg, this.MinRoleJson(MaxRolePermissions.BasicAdmin, this.BindModel<BotRegistryInfo>((bot, o) =>
            {
                bot.ValidateFields();

                // A secret that IsFakePass recognises cannot be tested against Direct Line, so the
                // request fails and asks the user to enter the secret again.
                if (Constants.IsFakePass(bot.BotSecret))
                {
                    throw new InvalidOperationException(@"You must provide the password again to validate the bot credentials");
                }

                var dlClient = new DirectLineClient(bot.BotSecret);
                // StartConversation contacts the Direct Line service with this secret. A null
                // result is reported as a bad secret, while a thrown error propagates to
                // TryCatchJson2.
                if (dlClient.Conversations.StartConversation() == null)
                {
                    throw new InvalidOperationException("Invalid Bot Direct-Line secret");
                }

                return this.SuccessResponse();
            })));
        }

        private object AllBots(dynamic arg)
        {
            return this.TryCatchJson2((object)arg, this.MinRoleJson(MaxRolePermissions.BasicAdmin, o =>
            {
                return NancyUtils.JsonResponse(AdminData.Instance.GetBots(false));
            }));
        }

        private object GetBot(dynamic arg)
        {
            int botId = arg.botId;
            return this.TryCatchJson2((object)arg, this.MinRoleJson(MaxRolePermissions.BasicAdmin, o =>
            {
                return NancyUtils.JsonResponse(AdminData.Instance.GetBot(botId));
            }));
        }

        private object NewBot(dynamic arg)
        {
            return this.TryCatchJson2((object)arg, this.MinRoleJson(MaxRolePermissions.BasicAdmin, this.BindModel<BotRegistryInfo>((bot, o) =>
            {

                AdminData.Instance.CreateBot(bot);

                return this.SuccessResponse();
            })));
        }

        private object UpdateBot(dynamic arg)
        {
            return this.TryCatchJson2((object)arg, this.MinRoleJson(MaxRolePermissions.BasicAdmin, this.BindModel<BotRegistryInfo>((bot, o) =>
            {
                // The recognised placeholder is replaced with null so it is never passed to
                // UpdateBot as the bot's secret.
                if (Constants.IsFakePass(bot.BotSecret))
                {
                    bot.BotSecret = null;
                }
                List<int> queueIds = AdminData.Instance.UpdateBot(bot);
                // Every queue id that UpdateBot returns gets its own UpdateVirtualAgents call, so
                // a repeated id is notified twice.
                foreach (int qId in queueIds)
                {
                    IpcPipes.Instance.UpdateVirtualAgents(qId);
                }

                return this.SuccessResponse();
            })));
        }

        private object DeleteBot(dynamic arg)
        {
            int botId = arg.botId;
            return this.TryCatchJson2((object)arg, this.MinRoleJson(MaxRolePermissions.BasicAdmin, o =>
            {
                // DeleteBot returns queue ids the same way, and each of those queues is told to
                // refresh its virtual agents.
                var queueIds = AdminData.Instance.DeleteBot(botId);
                foreach (int qId in queueIds)
                {
                    IpcPipes.Instance.UpdateVirtualAgents(qId);
                }

                return this.SuccessResponse();
            }));
        }

    }
}
