/*
 * Composable Where filters over queries of queues, channels, experts, standard replies, session
 * tags, messages and uploaded files. Each method only adds a predicate and returns the query, so
 * calls chain, for example queues.NonArchived().Enabled().Lync(). Nothing runs until the result is
 * enumerated, and against a LINQ to SQL table the predicates become part of the generated SQL.
 */
using System.Collections.Generic;
using System.Linq;

namespace DataLayer.Data
{
    public static class FilterExtensions
    {
        public static IQueryable<StandardReply> ForQueue(this IQueryable<StandardReply> srs, int queueId)
        {
            return srs.Where(sr => sr.QueueID == queueId);
        }

        public static IQueryable<Queue> NonArchived(this IQueryable<Queue> queues)
        {
            return queues.Where(q => !q.IsArchived);
        }

        public static IQueryable<Queue> Enabled(this IQueryable<Queue> queues)
        {
            return queues.Where(q => q.IsEnabled);
        }

        public static IQueryable<Queue> Lync(this IQueryable<Queue> queues)
        {
            // The channel type column holds the integer value of a QueueType, so the enum is cast
            // before comparing; O365 and SignalR below do the same with their own members.
            return queues.Where(q => q.Channel.ChannelTypesID == (int)QueueType.OfflineLync);
        }

        public static IQueryable<Queue> O365(this IQueryable<Queue> queues)
        {
            return queues.Where(q => q.Channel.ChannelTypesID == (int)QueueType.Office365);
        }

        public static IQueryable<Queue> SignalR(this IQueryable<Queue> queues)
        {
            return queues.Where(q => q.Channel.ChannelTypesID == (int)QueueType.SignalR);
        }

        public static IQueryable<Queue> WithQueueIDs(this IQueryable<Queue> queues, IEnumerable<int> queueIDs)
        {
            // Contains over the ID list becomes a membership test, so an empty list matches no
            // queue.
            return queues.Where(q => queueIDs.Contains(q.QueueID));
        }

        public static IQueryable<Channel> IsDispatcher(this IQueryable<Channel> channels)
        {
            // Only null is excluded, so a channel with an empty username, password or server name
            // still counts.
            return channels.Where(c => c.Username != null && c.Password != null && c.ServerFQDN != null);
        }

        public static IQueryable<Channel> NonArchived(this IQueryable<Channel> channels)
        {
            return channels.Where(c => !c.IsArchived);
        }

        public static IQueryable<Channel> NotAssigned(this IQueryable<Channel> channels)
        {
            // NotAssigned and Assigned are complements: a channel with no linked queues falls in
            // the first, and one with any linked queue falls in the second.
            return channels.Where(c => !c.Queues.Any());
        }

        public static IQueryable<Channel> Assigned(this IQueryable<Channel> channels)
        {
            return channels.Where(c => c.Queues.Any());
        }

        public static IQueryable<Expert> NonArchived(this IQueryable<Expert> experts)
        {
            return experts.Where(e => !e.IsArchived);
        }

        public static IQueryable<Expert> SearchNames(this IQueryable<Expert> experts, string fragment)
        {
            // The third test lets a fragment span both names, so "Ann Lee" matches first name Ann
            // and last name Lee even though neither name holds it alone.
            return experts.Where(e => e.FirstName.Contains(fragment) || e.LastName.Contains(fragment) || (e.FirstName + " " + e.LastName).Contains(fragment));
        }

        public static IQueryable<Expert> WithLogin(this IQueryable<Expert> experts, string loginName)
        {
            // Only the argument is lowercased; the stored LoginName is compared as it stands.
            return experts.Where(e => e.LoginName == loginName.ToLowerInvariant());
        }

        public static IQueryable<Expert> WithUris(this IQueryable<Expert> experts, List<string> uris)
        {
            return experts.Where(e => uris.Contains(e.URI));
        }

        public static IQueryable<SessionTag> ForQueues(this IQueryable<SessionTag> sts, IEnumerable<int> queueIds)
        {
            return sts.Where(st => queueIds.Contains(st.QueueID));
        }

        public static IQueryable<Message> ForSession(this IQueryable<Message> messages, int sessionID)
        {
            return messages.Where(m => m.SessionID == sessionID);
        }

        public static IQueryable<UploadedFile> ForSession(this IQueryable<UploadedFile> files, int sessionID)
        {
            return files.Where(f => f.SessionId == sessionID);
        }
    }
}
