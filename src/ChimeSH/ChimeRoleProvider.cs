/*
 * Turns a login name into role strings and answers permission questions from them. GetRolesForUser
 * fetches membership details through GetAclData, which keeps each user's result in a shared static
 * cache for five minutes before calling GetMembershipInfo again. ExtractRoles then flattens those
 * details into "Admin" plus prefix-and-queue-id strings. The role checks rebuild that string array
 * on each call and match it by exact string, prefix or substring, so the prefix constants and the
 * string format must stay in step. A failure while loading gives an empty role list, which the
 * checks treat as a user with no roles.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using Chime.Enums;
using DataLayer;
using DataLayer.DTOs;
using log4net;

namespace ChimeSH
{
    public static class ChimeRoleProvider
    {
        //
        // IMPORTANT: if you change these names you MUST change the names (actually, prefixes)
        // in  Chime.ServiceHost/configuration.initialization.cshtml
        //
        internal const string AdminRole = "Admin";
        /// <summary>
        /// The trailing hyphen separates the prefix from the queue id, so queue 12 gives
        /// "RWManager-12"; GetQueueIdsForRoles splits on '-' to recover the id.
        /// </summary>
        internal const string RWManagerRole = "RWManager-";
        internal const string ROManagerRole = "ROManager-";
        internal const string ExpertRole = "Expert-";

        private static readonly ILog Log =
            LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Keyed by login name; each value pairs the UTC time the details were fetched with the
        /// details themselves. Entries are only replaced on refresh or dropped all at once by
        /// ClearAclCache.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Tuple<DateTime, ExpertMembershipDetails>> AclCache =
            new ConcurrentDictionary<string, Tuple<DateTime, ExpertMembershipDetails>>();

        /// <summary>
        /// Assignable delegate, so the membership lookup can be swapped; GetAclData calls it on
        /// every miss or stale entry.
        /// </summary>
        internal static Func<string, ExpertMembershipDetails> GetMembershipInfo = username => ExpertData.Instance.GetExpertMembershipsLoginName(username);

        public static void ClearAclCache()
        {
            AclCache.Clear();
        }

        private static ExpertMembershipDetails GetAclData(string username)
        {
            if (AclCache.TryGetValue(username, out var aclData))
            {
                // An entry counts as fresh for five minutes: one stored at 10:00 is served until
                // 10:05 and refetched after that. Concurrent misses for the same user may each
                // call the lookup, and the last write wins.
                if (aclData.Item1 >= DateTime.UtcNow.AddMinutes(-5))
                {
                    return aclData.Item2;
                }
            }

            Log.Info("Refreshing acl data for " + username);

            // If the lookup throws, nothing is cached and the exception reaches GetRolesForUser; a
            // null result is cached like any other.
            var result = GetMembershipInfo(username);

            AclCache[username] = new Tuple<DateTime, ExpertMembershipDetails>(DateTime.UtcNow, result);

            return result;
        }

        internal static string[] GetRolesForUser(string username)
        {
            try
            {
                // Null is handled here because ConcurrentDictionary throws on a null key.
                if (username == null)
                    return new string[] { };

                var aclData = GetAclData(username);
                return ExtractRoles(aclData);
            }
            catch (Exception e)
            {
                // Any failure, including a null membership reaching ExtractRoles, is logged and
                // turned into an empty role array, so callers see a user with no roles rather than
                // an exception.
                Log.Error("Exception in " + e.TargetSite.Name, e);
            }

            return new string[] { };
        }

        /// <summary>
        /// Convert a set of ExpertMembershipDetails into a string array of roles this user has in chime
        /// </summary>
        internal static string[] ExtractRoles(ExpertMembershipDetails expertMembership)
        {
            var roles = new List<string>();
            if (expertMembership.IsAdmin)
            {
                roles.Add(AdminRole);
            }

            // A user may hold roles for the same queue under several prefixes; duplicates in the
            // source lists are kept.
            roles.AddRange(expertMembership.ManagerOfQueues.Select(q => RWManagerRole + q.ToString()));
            roles.AddRange(expertMembership.ExpertInQueues.Select(q => ExpertRole + q.ToString()));
            roles.AddRange(expertMembership.ReadonlyManagerOfQueues.Select(q => ROManagerRole + q.ToString()));

            return roles.ToArray();

        }

        public static string Username(this IPrincipal user)
        {
            if (user == null)
                return null;
            return user.Identity?.Name;
        }

        /// <summary>
        /// Returns the list of queues that this user has a read-only or read-write manager role for
        /// (all queues for an administrator).
        /// </summary>
        public static List<int> GetROQueueIdsForUser(string username)
        {
            var userRoles = GetRolesForUser(username);

            // Administrators get every queue id from QueueData instead of ids parsed from roles.
            if (userRoles.Contains(AdminRole))
                return QueueData.Instance.GetQueueIds();

            // Read-only access includes read-write managers, so both prefixes are accepted.
            return GetQueueIdsForRoles(userRoles, ROManagerRole, RWManagerRole);
        }

        /// <summary>
        /// Returns the list of queues that this user has a read-write manager role for
        /// (all queues for an administrator).
        /// </summary>
        public static List<int> GetRWQueueIdsForUser(string username)
        {
            var userRoles = GetRolesForUser(username);

            if (userRoles.Contains(AdminRole))
                return QueueData.Instance.GetQueueIds();

            return GetQueueIdsForRoles(userRoles, RWManagerRole);
        }

        internal static List<int> GetQueueIdsForRoles(IEnumerable<string> roles, params string[] checkedRoles)
        {
            var queueIds = new List<int>();
            foreach (var role in roles)
            {
                // Matching uses Contains, and the id is the text after the last '-': "ROManager-7"
                // yields 7, while "Admin" or a non-numeric tail is skipped. With the prefixes
                // passed by the two callers above, "Expert-" roles do not match.
                if (checkedRoles.Any(r => role.Contains(r)) && Int32.TryParse(role.Split('-').LastOrDefault(), out var queueId)
                    && !queueIds.Contains(queueId))
                {
                    queueIds.Add(queueId);
                }
            }

            return queueIds.Distinct().ToList();
        }

        public static int GetCurrentUserID(string username)
        {
            return ExpertData.Instance.GetExpertIdLoginName(username);
        }

        public static bool IsUserAdmin(string username)
        {
            var result = GetRolesForUser(username).Contains(AdminRole);
            Log.Debug("User is " + (result ? "an " : "not an ") + "administrator");
            return result;
        }

        public static bool IsUserRWManagerForQueue(string username, int queueId)
        {
            // Exact string match, so a manager of queue 3 is not reported for queue 30, and an
            // administrator gets false unless they also hold this queue role.
            var result = GetRolesForUser(username).Contains(RWManagerRole + queueId.ToString());
            Log.Debug("User is " + (result ? "a " : "not a ") + "read-write manager for queue " + queueId);
            return result;
        }

        public static bool IsUserROManagerForQueue(string username, int queueId)
        {
            // True only for an explicit "ROManager-<id>" role; a read-write manager or
            // administrator of the queue gets false here.
            var result = GetRolesForUser(username).Contains(ROManagerRole + queueId.ToString());
            Log.Debug("User is " + (result ? "a " : "not a ") + "read-only manager for queue " + queueId);
            return result;
        }

        public static MaxRolePermissions GetMaximumRoleForUser(string username)
        {
            return MaxRole(GetRolesForUser(username));
        }

        /// <summary>
        /// Picks the highest role across all queues, testing from Admin down to Expert: roles
        /// {"Expert-4","ROManager-9"} give ROManager.
        /// </summary>
        internal static MaxRolePermissions MaxRole(string[] roles)
        {
            if (roles.Any(r => r == AdminRole))
                return MaxRolePermissions.Admin;

            if (roles.Any(r => r.StartsWith(RWManagerRole)))
                return MaxRolePermissions.RWManager;

            if (roles.Any(r => r.StartsWith(ROManagerRole)))
                return MaxRolePermissions.ROManager;

            if (roles.Any(r => r.StartsWith(ExpertRole)))
                return MaxRolePermissions.Expert;

            return MaxRolePermissions.None;
        }

        public static MaxRolePermissions GetMaximumRoleForUserInQueue(string username, int queueId)
        {
            var roles = GetRolesForUser(username);

            return CheckRole(queueId, roles);
        }

        /// <summary>
        /// Same ranking as MaxRole but limited to one queue: with roles {"RWManager-2","Expert-5"},
        /// queue 5 gives Expert and queue 2 gives RWManager, while Admin wins for any queue.
        /// </summary>
        internal static MaxRolePermissions CheckRole(int queueId, string[] roles)
        {
            if (roles.Any(r => r == AdminRole))
                return MaxRolePermissions.Admin;

            if (roles.Any(r => r.Equals(RWManagerRole + queueId.ToString())))
                return MaxRolePermissions.RWManager;

            if (roles.Any(r => r.Equals(ROManagerRole + queueId.ToString())))
                return MaxRolePermissions.ROManager;

            if (roles.Any(r => r.Equals(ExpertRole + queueId.ToString())))
                return MaxRolePermissions.Expert;

            return MaxRolePermissions.None;
        }
    }
}
