/*
 * Answers directory questions about users by email address through the directory service that
 * ADHelper.Get returns, which is fetched anew on each call. Lookup failures and a missing service
 * are logged and become false or null instead of exceptions.
 */
using System;
using System.Reflection;
using Chime.DirectoryServices;
using Chime.Enums;
using log4net;

namespace QueueBot.VirtualAgents
{
    /// <summary>
    /// Lets virtual agents look up users in Chime's directory.
    /// </summary>
    public class AdService : IActiveDirectoryServices
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public bool Enabled => Directory() != null;

        public bool IsUserInGroup(string userEmail, string groupCN)
        {
            try
            {
                // Blocks on the member lookup; any failure, including one from the task, ends up
                // in the catch and gives false.
                var members = Directory()?.GetGroupUserMembers(groupCN, NameProperty.CN, NameProperty.Mail).Result;
                return members != null && members.Exists(m => string.Equals(m, userEmail, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                Log.Error($"Unable to check whether {userEmail} is in group {groupCN}", ex);
                return false;
            }
        }

        public bool CheckUserExists(string userEmail)
        {
            return !string.IsNullOrEmpty(Lookup(userEmail, NameProperty.Mail));
        }

        public string GetDomain(string userEmail)
        {
            // Uses the unique name when one is found and otherwise the given address, then returns
            // the text after the first '@'. The result is null when there is no '@' or no address
            // at all.
            var upn = Lookup(userEmail, NameProperty.UniqueName) ?? userEmail;
            var at = upn?.IndexOf('@') ?? -1;
            return at < 0 ? null : upn.Substring(at + 1);
        }

        private static string Lookup(string userEmail, NameProperty desired)
        {
            try
            {
                // Finds the user by mail and reads the desired property.
                return Directory()?.GetUserProperty(userEmail, NameProperty.Mail, desired);
            }
            catch (Exception ex)
            {
                Log.Error($"Unable to look up {userEmail} in the directory", ex);
                return null;
            }
        }

        private static IDirectoryService Directory()
        {
            try
            {
                return ADHelper.Get();
            }
            catch (Exception ex)
            {
                Log.Error("No directory service", ex);
                return null;
            }
        }
    }
}
