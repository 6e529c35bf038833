/*
 * Exposes one shared IAPIData for the process, created lazily on the first read of Instance. The
 * lazy factory switches on _dataSourceType: SQL yields the nested SQLAPIData, and any other value
 * throws NotSupportedException. Instance logs a MemberAccessException or InvalidOperationException
 * raised while getting the value and returns null, so callers must handle a null result.
 * SQLAPIData builds a session export from a data context, ChatData and ExpertData.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Reflection;
using log4net;
using DataLayer.DTOs;
using Chime.Utils;
using DataLayer.Data;
using static DataLayer.ChatData;

namespace DataLayer
{
    /// <summary>
    /// Class that abstract what Database is used for API operations.
    ///
    /// To add another database, add class that implements <see cref="IAPIData"/>
    ///
    /// When another database is referenced, ultimately all of the usage need to be replaced with new class
    /// </summary>
    public abstract class APIData
    {

        #region Properties

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        public static IAPIData Instance
        {
            get
            {
                try
                {
                    // Lazy<T> in its default mode caches an exception thrown by the factory, so a
                    // failed creation fails again on every later read; NotSupportedException is
                    // not caught here and reaches the caller.
                    return Lazy.Value;
                }
                catch (MemberAccessException ex)
                {
                    Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                }
                catch (InvalidOperationException ex)
                {
                    Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                }
                return null;
            }
        }
        #endregion

        /// <summary>
        /// Read only inside the lazy factory, so only its value at the first read of Instance
        /// decides which implementation is built.
        /// </summary>
        private static DataSourceType _dataSourceType = DataSourceType.SQL;
        private static readonly Lazy<IAPIData> Lazy = new Lazy<IAPIData>(
            () =>
            {
                switch (_dataSourceType)
                {
                    case DataSourceType.SQL:
                        return new SQLAPIData();
                    default:
                        throw new NotSupportedException($"APIData._dataSourceType = {_dataSourceType.ToString()}");
                }
            });

        #region SQLServerDatabase


        private class SQLAPIData : IAPIData
        {
            public List<ChatMessage> GetSessionChatMessages(int sessionId) => ChatData.GetSessionChatMessages(sessionId);

            public SessionExportData GetSessionData(int sessionID)
            {
                // The context is disposed when the using block ends, so every navigation property
                // (Queue, Seeker, Question, SessionExperts) is read inside it, before the object
                // is returned.
                using (QMLyncDataContext context = DataLayer.Data.DataExtensions.GetContext())
                {
                    DataLayer.Data.Session currSession = context.GetSession(sessionID);
                    // A missing session raises ArgumentException naming the parameter rather than
                    // returning an empty export.
                    if (currSession == null)
                        throw new ArgumentException("No session with SessionID " + sessionID.ToString(), nameof(sessionID));

                    // Only the first expert flagged Participated is reported; with none, the agent
                    // name becomes a placeholder text.
                    SessionExpert seshExp = currSession.SessionExperts.FirstOrDefault(se => se.Participated);
                    string expName = seshExp != null ? seshExp.Expert.FirstName + " " + seshExp.Expert.LastName : "No expert assigned";

                    // Chat messages, tags and agent comments come from separate calls made while
                    // the context is still open.
                    return new SessionExportData
                    {
                        QueueID = currSession.QueueID,
                        QueueName = currSession.Queue.Name,
                        AgentFullName = expName,
                        SeekerName = string.Format("{0} {1}", currSession.Seeker.FirstName, currSession.Seeker.LastName),
                        ChatMessages = GetSessionChatMessages(currSession.SessionID),
                        SessionStartTime = currSession.SessionStartTime,
                        SeekerWaitTime = currSession.WaitTime,
                        ConnectedTime = currSession.ConnectedTime,
                        Question = currSession.Question.Questions,
                        SessionGuid = currSession.SessionsGUID,
                        SessionID = currSession.SessionID,
                        Resolved = currSession.Resolved,
                        SessionRating = currSession.Rating,
                        SeekerComment = currSession.Comment,
                        Tags = ExpertData.Instance.GetSessionTags(currSession.SessionID),
                        AgentComments = ExpertData.Instance.GetSessionComments(sessionID),
                        SeekerData = new SeekerDataDictionary(currSession.MetaData).ToDictionary()
                    };
                }
            }


        }



        #endregion
    }
}
