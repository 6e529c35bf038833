/*
 * Serves authenticated HTTP endpoints under /Guest: some read a guest's details, statistics, chat
 * history and alerts, one lists the public queues, and three record session ratings, comments and
 * reviews. Every handler runs its work inside TryCatchJson2, which turns a thrown exception into
 * the response. Most guest lookups start with DashboardData.GetSeekerInfo, and the code treats a
 * SeekerID of -1 as an unknown guest. Alert lookups are given the guest after GuestSip rewrites it
 * as a lowercase "sip:" URI. The POST handlers check a CSRF token when secure headers are enabled,
 * then bind the request body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Chime.DirectoryServices;
using Chime.Enums;
using Chime.Settings;
using ChimeSH.Model;
using log4net;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;
using DataLayer;
using DataLayer.DTOs.Dashboard;
using DataLayer.DTOs.Queue;
using QueueBot;

namespace ChimeSH.Modules
{
    public class GuestModule : NancyModule
    {
        /// <summary>
        /// Used only by GetGuestInfo, to log the ArgumentException it turns into a 404.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public GuestModule() : base("/Guest")
        {
            // Applies to every route registered below, so each handler runs only for an
            // authenticated request.
            this.RequiresMSOwinAuthentication();
            Get["/{guest}"] = GetGuestDetails;
            Get["/{guest}/{queue}"] = GetGuestInfo;
            Get["/Queues"] = GetGuestQueues;
            Get["/chats/{guest}/{queue}"] = GetGuestChatHistory;
            Get["/chats/{guest}/{queue}/{query}"] = SearchGuestChatHistory;
            Get["/alerts/{guest}/{queue}"] = GetGuestAlerts;
            // The :int constraint lets only numeric session IDs match the rating and comment
            // routes. The review route accepts any segment because its handler takes either a
            // number or a GUID from the body.
            Post["/rating/{sessionID:int}"] = SetGuestSessionRating;
            Post["/comment/{sessionID:int}"] = SetGuestSessionComment;
            Post["/review/{sessionGuid}"] = SetGuestSessionReview;
        }

        private dynamic GetGuestAlerts(dynamic parameters)
        {
            // Both casts run before TryCatchJson2 is entered, so a conversion error here is raised
            // outside the wrapper's handling.
            var guest = (string)parameters.guest;
            var queue = (int)parameters.queue;
            return this.TryCatchJson2((object)parameters, p =>
            {
                if (string.IsNullOrEmpty(guest))
                {
                    throw new InvalidOperationException("Invalid guest URI");
                }

                guest = GuestSip(guest);

                // The alerts are ordered with the latest ScheduledFor first.
                return NancyUtils.JsonResponse(
                    DataLayer.AlertData.Instance.GetAlertsForGuest(guest, queue).OrderByDescending(a => a.ScheduledFor));
            });
        }

        private dynamic GetGuestChatHistory(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, p =>
            {
                var seekerInfo = DataLayer.DashboardData.Instance.GetSeekerInfo((string)parameters.guest,
                    (int)parameters.queue);
                var items = new List<SeekerChatHistoryItem>();
                // An unknown guest (SeekerID -1) skips the history query and gets an empty JSON
                // array rather than a 404.
                if (seekerInfo.SeekerID > -1)
                {
                    items = DashboardData.Instance.GetSeekerChatHistory(
                        seekerInfo.SeekerID, (int)parameters.queue);
                }
                return NancyUtils.JsonResponse(items);
            });
        }

        private dynamic SearchGuestChatHistory(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, p =>
            {
                var queue = (int)parameters.queue;
                var seekerInfo = DataLayer.DashboardData.Instance.GetSeekerInfo((string)parameters.guest, queue);
                var items = new List<SeekerChatHistoryItem>();
                if (seekerInfo.SeekerID > -1)
                {
                    // The last path segment is passed to the search exactly as received.
                    var query = (string)parameters.query;
                    items = DashboardData.Instance.QuerySeekerChatHistory(seekerInfo.SeekerID, queue, query);
                }
                return NancyUtils.JsonResponse(items);
            });
        }

        private dynamic GetGuestQueues(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, p =>
            {
                // Only queues that are both enabled and publicly published are listed.
                var queues = QueueData.Instance.GetQueues()
                    .Where(q => q.isEnabled == QueueState.Enabled && q.PubliclyPublished).ToList();
                // QueueState is replaced with the live online status from QueueController before
                // serialization.
                queues.ForEach(q => q.QueueState = QueueController.IsQueueOnline(q.id));
                return NancyUtils.JsonResponse(queues);
            });
        }

        private dynamic GetGuestInfo(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, p =>
            {
                var guest = (string)parameters.guest;
                // A null queue parameter falls back to -1, the same value GetGuestDetails passes.
                int queue = parameters.queue ?? -1;
                DataLayer.DTOs.Dashboard.SeekerInfo seekerInfo;
                try
                {
                    seekerInfo = DataLayer.DashboardData.Instance.GetSeekerInfo(guest, queue);
                }
                catch (ArgumentException e)
                {
                    // Only an ArgumentException from the lookup becomes a 404. Any other exception
                    // goes to TryCatchJson2.
                    Log.Warn("Exception in " + e.TargetSite.Name, e);
                    return HttpStatusCode.NotFound;
                }

                var sipGuest = GuestSip(guest);

                var alerts = DataLayer.AlertData.Instance.GetAlertsForGuest(sipGuest, queue);

                // Both counts are taken over delivery records, not alerts. Example: alert A has
                // three records, two delivered and one viewed, and alert B has one record that is
                // delivered and viewed. That gives deliveredAlertsCount 3 and viewedAlertsCount 2.
                return NancyUtils.JsonResponse(new
                    {
                        sessionCount = seekerInfo.SessionCount,
                        averageDuration = seekerInfo.AverageDuration,
                        deliveredAlertsCount =
                            alerts.SelectMany(a => a.AllDeliveryRecords.Where(ar => ar.DeliveryTime.HasValue)).Count(),
                        viewedAlertsCount = alerts.Select(a => a.AllDeliveryRecords.Count(ar => ar.ViewedAt.HasValue))
                            .Sum()
                    });
            });
        }

        private dynamic GetGuestDetails(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, p =>
            {
                var guest = (string)parameters.guest;
                // Passes queue -1, so the lookup does not name a specific queue.
                var seekerInfo = DataLayer.DashboardData.Instance.GetSeekerInfo(guest, -1);

                if (seekerInfo.SeekerID == -1)
                {
                    return NancyUtils.JsonResponse(new {message = "No guest found"})
                        .WithStatusCode(HttpStatusCode.NotFound);
                }

                // When the stored name is empty, the guest value is used as a mail address to
                // fetch a display name from the directory. Only the response uses that name.
                if (string.IsNullOrEmpty(seekerInfo.SeekerName))
                {
                    seekerInfo.SeekerName = ADHelper.Get().GetUserProperty(guest, NameProperty.Mail, NameProperty.DisplayName);
                }
                return NancyUtils.JsonResponse(new
                {
                    guestName = seekerInfo.SeekerName,
                    guestEmail = seekerInfo.SeekerEmail,
                    guestId = seekerInfo.SeekerID,
                    sessionCount = seekerInfo.SessionCount
                });
            });
        }

        private dynamic SetGuestSessionRating(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, p =>
            {
                // The CSRF check runs first, before the caller's identity is checked or the body
                // is bound.
                if (ChimeSettings.Security.EnableSecureHeaders)
                {
                    ChimeSH.Startup.NancyLatest.Csrf.ValidateCsrfToken(this);
                }

                // A request with no resolvable username gets a 400 response, not a 401.
                if (NancyUtils.GetUsername(Context) == null)
                {
                    return this.FailureResponse("Not Authorized").WithStatusCode(HttpStatusCode.BadRequest);
                }

                var data = this.Bind<RatingModel>();
                // The bound rating is stored as received. Unlike the review handler, this method
                // does not clamp it.
                DataLayer.DashboardData.Instance.AddSeekerRatingForSession(parameters.sessionID, data.rating);
                return this.SuccessResponse();
            });
        }

        private dynamic SetGuestSessionComment(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, p =>
            {
                if (ChimeSettings.Security.EnableSecureHeaders)
                {
                    ChimeSH.Startup.NancyLatest.Csrf.ValidateCsrfToken(this);
                }

                if (NancyUtils.GetUsername(Context) == null)
                {
                    return this.FailureResponse("Not Authorized").WithStatusCode(HttpStatusCode.BadRequest);
                }

                var data = this.Bind<CommentModel>();
                DataLayer.DashboardData.Instance.AddSeekerCommentForSession(parameters.sessionID, data.comment);
                return this.SuccessResponse();
            });
        }

        private object SetGuestSessionReview(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, p =>
            {
                if (ChimeSettings.Security.EnableSecureHeaders)
                {
                    ChimeSH.Startup.NancyLatest.Csrf.ValidateCsrfToken(this);
                }

                // The session identifier comes from the bound body's SessionGuid. The
                // {sessionGuid} route segment is not read.
                var data = this.Bind<AddSeekerCommentRatingModel>();

                // Clamps the rating to the range 1–5. For example, 0 becomes 1, 9 becomes 5, and 3
                // stays 3.
                data.Rating = Math.Max(1, Math.Min(5, data.Rating));

                // A missing comment is stored as the text "No comment".
                data.Comment = data.Comment ?? "No comment";

                int sessionId;
                // A value that parses as an integer, such as "42", is treated as a numeric session
                // ID. Any other value is normalized by FixSessionGuid and stored through the GUID
                // overload.
                if (int.TryParse(data.SessionGuid, out sessionId))
                {
                    DataLayer.DashboardData.Instance.AddSeekerCommentRatingForSession(sessionId, data.Rating, data.Comment);
                }
                else
                {
                    DataLayer.DashboardData.Instance.AddSeekerCommentRatingForSession(
                        DataLayer.SessionGuidUtilities.FixSessionGuid(data.SessionGuid),
                        data.Rating, data.Comment);
                }

                return this.SuccessResponse();
            });
        }

        /// <summary>
        /// Throws on a null or empty guest. Otherwise it lowercases the whole value and adds "sip:"
        /// only when the lowercased text lacks it. Because lowercasing comes first, "SIP:Bob@x"
        /// becomes "sip:bob@x" and does not get a second prefix.
        /// </summary>
        private static string GuestSip(string guest)
        {
            if (string.IsNullOrEmpty(guest))
            {
                throw new InvalidOperationException("Invalid guest URI");
            }

            var sipGuest = guest.ToLowerInvariant();
            if (!sipGuest.StartsWith("sip:"))
            {
                sipGuest = "sip:" + sipGuest;
            }

            return sipGuest;
        }
    }
}
