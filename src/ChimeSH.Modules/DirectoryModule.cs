/*
 * Serves Nancy HTTP routes under /Directory that look up users and groups through ADHelper for the
 * web client. Each handler runs inside TryCatchJson and MinRoleJson with a minimum role, except
 * Search, which does its own query parsing, error handling and per-queue role check. GetUsers adds
 * live presence and chat load from ExpertPool to the directory results. Search sends user lookups
 * to SearchUsers and group lookups to SearchGroups, which reads a per-queue whitelist from
 * QueueData when one is enabled. The connection routes only return a failure response to admins.
 */
using Chime.DirectoryServices;
using Chime.Enums;
using DataLayer.DTOs;
using DataLayer;
using QueueBot.Core;
using log4net;
using Nancy;
using Nancy.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using static System.Reflection.MethodBase;
using System.Threading.Tasks;
using Nancy.Helpers;

namespace ChimeSH.Modules
{
    public class DirectoryModule : NancyModule
    {
        /// <summary>
        /// Shared by all instances; Search uses it to trace the queue id, parse failures and result
        /// counts.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(GetCurrentMethod().DeclaringType);
        public DirectoryModule()
        {
            // Set before the routes are registered, so every route below requires OWIN
            // authentication in addition to its own role check.
            this.RequiresMSOwinAuthentication();
            Get["/Directory/GetUsers"] = GetUsers;
            Get["/Directory/GetUser"] = GetUser;
            Get["/Directory/GetGroups"] = GetGroups;
            Get["/Directory/Search"] = Search;
            Get["/Directory/Connections"] = GetConnections;
            Post["/Directory/Connections"] = AddOrUpdateConnection;
            Delete["/Directory/Connections/{name}"] = DeleteConnection;
            Post["/Directory/Connections/Test"] = TestConnection;
        }

        [Obsolete]
        private object TestConnection(dynamic parameters)
        {
            // Requires Admin, then always returns the "Obsolete" failure response; the same shape
            // is used by the three connection routes below.
            return this.TryCatchJson((object)parameters, this.MinRoleJson(MaxRolePermissions.Admin, o => this.FailureResponse("Obsolete")));
        }

        [Obsolete]
        private object DeleteConnection(dynamic parameters)
        {
            return this.TryCatchJson((object)parameters, this.MinRoleJson(MaxRolePermissions.Admin, o => this.FailureResponse("Obsolete")));
        }

        [Obsolete]
        private object AddOrUpdateConnection(dynamic parameters)
        {
            return this.TryCatchJson((object)parameters, this.MinRoleJson(MaxRolePermissions.Admin, o => this.FailureResponse("Obsolete")));
        }

        [Obsolete]
        private object GetConnections(dynamic parameters)
        {
            return this.TryCatchJson((object)parameters, this.MinRoleJson(MaxRolePermissions.Admin, o => this.FailureResponse("Obsolete")));
        }

        private object GetUsers(dynamic parameters)
        {
            return this.TryCatchJson((object)parameters, this.MinRoleJson(MaxRolePermissions.Agent, o =>
            {
                // A missing searchFragment becomes an empty string and is sent to ADHelper as is,
                // without the wildcard that Search appends.
                string searchFragment = (string)Request.Query["searchFragment"] ?? "";
                // Blocks on the asynchronous directory search with .Result, so the request thread
                // waits for it to finish.
                List<ADUser> directoryUsers = ADHelper.Get().SearchUsers(searchFragment).Result;
                foreach (var directoryUser in directoryUsers)
                {
                    // Users are matched to experts by SAM account name; a user who is not in the
                    // pool gets the defaults in the else branch.
                    var expert = ExpertPool.Instance.GetByLoginName(directoryUser.SAMAccountName);
                    if (expert != null)
                    {
                        directoryUser.Presence = expert.PresenceState.ToString();
                        var activeChats = expert.ActiveSessions.Select(s => s.SessionID).ToArray();
                        var max = expert.MaxConcurrentChats;
                        directoryUser.MaxChats = max;
                        // Shows the current load against the limit, for example 2 active sessions
                        // with a maximum of 4 gives "(2/4)".
                        directoryUser.ChatCapacity = $"({activeChats.Length}/{max})";
                        directoryUser.ActiveChats = activeChats;
                    }
                    else
                    {
                        // MaxChats and ChatCapacity are not set here, so they keep whatever the
                        // directory search returned.
                        directoryUser.Presence = PresenceAvailability.None.ToString();
                        directoryUser.ActiveChats = new int[0];
                    }
                }
                return NancyUtils.JsonResponse(new
                {
                    Values = directoryUsers
                });
            }));
        }

        private object GetUser(dynamic parameters)
        {
            return this.TryCatchJson((object)parameters, this.MinRoleJson(MaxRolePermissions.Agent, o =>
            {
                string sipURI = (string)Request.Query["sipUri"] ?? "";
                string connection = (string)Request.Query["connection"];
                // Only the SIP URI is validated. A blank value throws inside the handler passed to
                // TryCatchJson instead of reaching ADHelper.
                if (String.IsNullOrWhiteSpace(sipURI))
                {
                    throw new InvalidOperationException("SIPURI is blank!");
                }
                return NancyUtils.JsonResponse(ADHelper.Get().GetUser(sipURI));
            }));
        }

        private object GetGroups(dynamic parameters)
        {
            return this.TryCatchJson((object)parameters, this.MinRoleJson(MaxRolePermissions.Admin, o =>
            {
                string searchFragment = (string)Request.Query["searchFragment"] ?? string.Empty;
                // DisplayName is used both to match and to return, and each name is wrapped as {
                // Value = name } to give the same Values shape as the other lookups.
                var groups = ADHelper.Get().SearchGroups(searchFragment, NameProperty.DisplayName, NameProperty.DisplayName).Result.Select(g => new
                    {
                        Value = g
                    }).ToArray();
                return NancyUtils.JsonResponse(new
                {
                    Values = groups
                });
            }));
        }

        /// <summary>
        /// <para>Note that Search accepts the param queueId because it must make a 
        /// SQL call if it is searching for groups.</para>
        /// </summary>
        private object Search(dynamic parameters)
        {
            string fragment;
            DirectoryClass type;
            int queueId;
            try
            {
                // All query parsing is done together so that one catch block handles it. An
                // unknown type name makes Enum.Parse throw, and the message is then returned
                // HTML-encoded as plain text, not JSON.
                fragment = Request.Query["fragment"];
                type = Enum.Parse(typeof(DirectoryClass), Request.Query["type"]);
                queueId = Request.Query["queueId"];
                Log.Debug(queueId);
            }
            catch (Exception ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
                return HttpUtility.HtmlEncode(ex.Message);
            }
            // A queueId of 0 skips the per-queue check. Any other queue requires the caller's
            // highest role in that queue to be at least Manager.
            if (queueId != 0 && ChimeRoleProvider.GetMaximumRoleForUserInQueue(NancyUtils.GetUsername(Context), queueId) < MaxRolePermissions.Manager)
            {
                return this.NotAuthorizedJson();
            }
            // A null fragment becomes "*", so an empty search still matches every entry.
            fragment = fragment ?? "";
            //add a wildcard at the end of the string for searching.
            fragment += "*";

            DirectorySearchResult[] searchResults;
            switch (type)
            {
                case DirectoryClass.User:
                    searchResults = SearchUsers(fragment).Result;
                    break;
                case DirectoryClass.Group:
                    searchResults = SearchGroups(fragment, queueId).Result;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("type");
            }
            Log.Debug($"Results count: {searchResults.Length}");
            return NancyUtils.JsonResponse(new
            {
                Values = searchResults.OrderBy(r => r.Value)
            });
        }

        private static async Task<DirectorySearchResult[]> SearchUsers(string fragment)
        {
            IEnumerable<string> displayNameMatches = await ADHelper.Get().SearchUsers(fragment, NameProperty.DisplayName, NameProperty.SipUri);
            IEnumerable<string> samAccountNameMatches = await ADHelper.Get().SearchUsers(fragment, NameProperty.SamAccountName, NameProperty.SipUri);
            // Union removes duplicates, so a user found by both display name and account name
            // appears only once.
            IEnumerable<string> _results = displayNameMatches.Union(samAccountNameMatches);
            IEnumerable<string> lastNameMatches = await ADHelper.Get().SearchUsers(fragment, NameProperty.LastName, NameProperty.SipUri);
            // Entries with an empty SIP URI are dropped. Each remaining result needs one more
            // directory call to get its CN as the label.
            return _results.Union(lastNameMatches).Where(sip => !string.IsNullOrEmpty(sip)).Select(r => new DirectorySearchResult
            {
                Value = r,
                Tooltip = r,
                Label = ADHelper.Get().GetUserProperty(r, NameProperty.SipUri, NameProperty.CN)
            }).ToArray();
        }

        private static async Task<DirectorySearchResult[]> SearchGroups(string fragment, int queueId)
        {
            if (QueueData.Instance.IsWhitelistEnabledForQueue(queueId))
            {
                var whitelistedGroups = QueueData.Instance.GetWhitelistedGroupsForQueue(queueId);
                // The whitelist match is a plain prefix test, so every asterisk is removed. For
                // example, "eng*" becomes "eng" and matches the label "Engineering" regardless of
                // case.
                fragment = fragment.Replace("*", "");
                // The "group:" prefix gives whitelisted groups the same Value form as the
                // directory branch.
                return whitelistedGroups.Where(g => g.Label.StartsWith(fragment, StringComparison.InvariantCultureIgnoreCase)).ToList().Select(g => new DirectorySearchResult
                {
                    Value = "group:" + g.Value,
                    Label = g.Label,
                    Tooltip = g.Tooltip
                }).ToArray();
            }
            else
            {
                return (await ADHelper.Get().SearchGroups(fragment, NameProperty.CN, NameProperty.CN, NameProperty.SamAccountName, NameProperty.Description)).Select(d => new DirectorySearchResult
                {
                    Value = "group:" + d[NameProperty.SamAccountName],
                    Label = d[NameProperty.CN],
                    Tooltip = d[NameProperty.Description] ?? d[NameProperty.CN]
                }).ToArray();
            }
        }
    }
}
