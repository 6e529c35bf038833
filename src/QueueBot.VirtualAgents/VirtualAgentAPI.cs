using System;
using System.Collections.Generic;
using System.Threading;
using CsQuery;
using CsQuery.ExtensionMethods.Internal;
using Chime.Enums;
using Chime.Utils;
using DataLayer;
using DataLayer.DTOs.Expert;
using QueueBot.Interfaces;
using QueueBot.Base;
using log4net;
using System.Linq;
using System.Reflection;
using Microsoft.Bot.Schema;
using QueueBot.SessionStateMachine;

namespace QueueBot.VirtualAgents
{
    public class VirtualAgentAPI
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        internal static IDashboardData DB = DashboardData.Instance;
        internal static IBestMatchData BestMatchDB = BestMatchData.Instance;

        public class VirtualAgentAPIStub : VirtualAgentAPI
        {
            public VirtualAgentAPIStub() { }
            public VirtualAgentAPIStub(IDashboardData db) { DB = db; }
            public VirtualAgentAPIStub(IBestMatchData bestMatchDB) { BestMatchDB = bestMatchDB; }
        }

        public PreChatData PreChatLookup(ISession session)
        {
            return new PreChatData(session.Seeker.GetSeekerData(), session.Seeker.SkillTags);
        }

        public PreChatData PreChatLookupClean(ISession session)
        {
            PreChatData preChatData = PreChatLookup(session);
            preChatData.seekerData = GetSeekerDictionaryClean(session);
            return preChatData;
        }

        public PostChatData PostChatEvent(ISession session)
        {
            var sessionDetails = DB.GetSessionDetails(session.SessionID);
            var ret = new PostChatData(session.Seeker.GetSeekerData(), session.Seeker.SkillTags)
            {
                qID = sessionDetails.QueueID,
                sessionStartTime = sessionDetails.SessionStartTime,
                waitTime = sessionDetails.WaitTime,
                connectedTime = sessionDetails.ConnectedTime,
                tags = sessionDetails.Tags.Select(t => t.Tag).ToList(),
                comments = sessionDetails.Comments.Select(c => c.Comment).ToList(),
                chatMessages = sessionDetails.ChatMessages.Select(c => c.ToString()).ToList(),
                question = sessionDetails.Question,
                seekerRating = sessionDetails.SeekerRating,
                seekerComment = sessionDetails.SeekerComment,
                resolved = sessionDetails.Resolved,
                expertFullName = sessionDetails.ExpertFullName,
                expertEmails = sessionDetails.RoutingHistory.Where(e => e.Accepted).Select(e => e.ExpertEmail).ToList()
            };

            try
            {
                var filesInfo = ExpertData.Instance.GetUploadedFiles(session.SessionID);
                ret.files = filesInfo.Select(f => f.fileName).ToList();
                ret.filesAndPaths = filesInfo.Select(f => new VAFile { fileName = f.fileName, fullPath = f.FullPath }).ToList();
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }

            return ret;
        }

        public PostChatData PostChatEventClean(ISession session)
        {
            var sessionDetails = DB.GetSessionDetails(session.SessionID);

            var ret = new PostChatData(GetSeekerDictionaryClean(session), session.Seeker.SkillTags)
            {
                qID = sessionDetails.QueueID,
                sessionStartTime = sessionDetails.SessionStartTime,
                waitTime = sessionDetails.WaitTime,
                connectedTime = sessionDetails.ConnectedTime,
                tags = sessionDetails.Tags.Select(t => t.Tag).ToList(),
                comments = sessionDetails.Comments.Select(c => c.Comment).ToList(),
                chatMessages = GetChatMessagesClean(session),
                question = sessionDetails.Question,
                seekerRating = sessionDetails.SeekerRating,
                seekerComment = sessionDetails.SeekerComment,
                resolved = sessionDetails.Resolved,
                expertFullName = sessionDetails.ExpertFullName,
                expertEmails = sessionDetails.RoutingHistory.Where(e => e.Accepted).Select(e => e.ExpertEmail).ToList()
            };

            try
            {
                var filesInfo = ExpertData.Instance.GetUploadedFiles(session.SessionID);
                ret.files = filesInfo.Select(f => f.fileName).ToList();
                ret.filesAndPaths = filesInfo.Select(f => new VAFile { fileName = f.fileName, fullPath = f.FullPath }).ToList();
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }

            return ret;
        }

        public List<VAFile> GetFiles(ISession session)
        {
            try
            {
                return ExpertData.Instance.GetUploadedFiles(session.SessionID)
                    .Select(f => new VAFile { fileName = f.fileName, fullPath = f.FullPath })
                    .ToList();
            }
            catch (Exception e)
            {
                Log.Error($"Exception in {e.TargetSite.Name}", e);
                return new List<VAFile>();
            }
        }

        /// GetBestMatchSkillTags() : List<string>
        /// Result: Returns a list of all the best match skill Tags
        public List<string> GetBestMatchSkillTags()
        {
            return BestMatchDB.GetAllSkills().Select(st => st.Text).ToList();
        }

        public List<string> GetChatMessages(ISession session)
        {
            try
            {
                return DB.GetSessionDetails(session.SessionID).ChatMessages.Select(c => c.ToString()).ToList();
            }
            catch (Exception e)
            {
                Log.Error($"Exception in {e.TargetSite.Name}", e);
                return new List<string>();
            }
        }

        public List<string> GetChatMessagesClean(ISession session)
        {
            return GetChatMessages(session)
                .Select(message => ((CQ)message).Text())
                .Where(strippedMessage => strippedMessage != null)
                .Select(m => m.Replace("\\_", "_")) // Issue with the way cook formats text messages. They get '\' appended to any '_' characters
                .ToList();
        }

        public Dictionary<string, string> GetSeekerDictionary(ISession session)
        {
            return session.Seeker.GetSeekerData();
        }

        public Dictionary<string, string> GetSeekerDictionaryClean(ISession session)
        {
            return GetSeekerDictionary(session).Where(kvp => !kvp.Value.IsNullOrEmpty()).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        /// <summary>
        /// This function sends a new text IM to the Chime seeker.
        /// </summary>
        /// <param name="session">Chime Session</param>
        /// <param name="im">Seeker IM to send</param>
        public void SendIMToSeeker(ISession session, string im)
        {
            ThreadPool.QueueUserWorkItem(async state =>
                {
                    try
                    {
                        im = im.Replace("<br>", "\n\n").Replace("<br/>", "\n\n");
                        await session.SendTextToSeeker(im);
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                    }
                }
            );
        }

        /// <summary>
        /// This function sends a new text IM to the Chime agent.
        /// </summary>
        /// <param name="session">Chime Session</param>
        /// <param name="im">Agent IM to send</param>
        public void SendIMToAgent(ISession session, string im)
        {
            ThreadPool.QueueUserWorkItem(async state =>
                {
                    try
                    {
                        im = im.Replace("<br>", "\n\n").Replace("<br/>", "\n\n");
                        await session.SendTextToAgent(im);
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                    }
                }
            );
        }

        // Exposed ISession function SendTextResourceToSeeker as a function for VA's to be able to call
        public void SendTextResourceToSeeker(ISession session, TextResourceTypes type)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(async state =>
            {
                try
                {
                    await session.SendTextResourceToSeeker(type, new SystemVariables2(session));
                }
                catch (Exception e)
                {
                    Log.Error($"Exception in {e.TargetSite.Name}", e);
                }
            }
            );
        }

        /// <summary>
        /// This function updates the seeker data dictionary.
        /// </summary>
        /// <param name="session">Chime Session</param>
        /// <param name="seekerDataDictionary">Key Value pairs that will be used to update the seeker data</param>
        public void UpdateSeekerData(ISession session, Dictionary<string, string> seekerDataDictionary)
        {
            if(seekerDataDictionary == null)
            {
                Log.Error("Cannot update Seeker Data Dictionary. Seeker Data Dictionary is null");
                return;
            }
            try
            {
                session.Seeker.UpdateSeekerData(seekerDataDictionary);
                DB.SetSessionSeekerDataJson(session.SessionID, session.Seeker.SeekerDataJson);
            }
            catch(Exception e)
            {
                Log.Error($"Error updating seeker data for session {session.SessionID}", e);
            }
        }

        public void AddSkillTags(ISession session, List<string> seekerSkillTags) //Used to override the skills of a session before it is queued.
        {
            if (seekerSkillTags == null)
            {
                Log.Error("Cannot add Skill Tags. Skill Tags are null");
                return;
            }
            try
            {
                session.Seeker.AppendToSkillTags(seekerSkillTags);
                DB.SetSessionSeekerDataJson(session.SessionID, session.Seeker.SeekerDataJson);
            }
            catch (Exception e)
            {
                Log.Error($"Error adding skill tags for session {session.SessionID}", e);
            }
        }

        // Set the session's (or chat's) Resolved flag
        public void SetSessionResolvedTag(ISession session, bool isResolved)
        {
            try
            {
                DB.ResolveSession(session.SessionGuid, isResolved);
            }
            catch(Exception e)
            {
                Log.Error($"Error setting session resolved tag for {session.SessionID}", e);
            }
        }

        /// <summary>
        /// Send one or more custom tabs to be displayed to the agent.
        /// </summary>
        /// <param name="session">Chime Session</param>
        /// <param name="tabs">List of Custom Tabs to send to agent</param>
        public void SendCustomTabToAgent(ISession session, List<CustomTab> tabs)
        {
            if (tabs == null)
            {
                Log.Warn("Cannot send Custom Tabs to Agent. Custom Tabs are null");
                return;
            }
            if (tabs.Count == 0)
            {
                return;
            }
            List<ContextWindowTab> contextWindowTabs = BuildContextWindowTabs(tabs);

            session.IMQueue.OnNewContextWindowTabsProvided(session.SessionGuid, contextWindowTabs);

            Dictionary<string, string> seekerDataDictionary = new Dictionary<string, string>(); // For seeker data panel
            foreach (var tab in contextWindowTabs)
            {
                var currentTabName = tab.Name;
                var currentIndex = 2;
                while (seekerDataDictionary.ContainsKey(currentTabName))
                {
                    // keys have to be distinct, but will overwrite each other if they have the same name
                    currentTabName = $"{tab.Name} ({currentIndex})";
                    ++currentIndex;
                }
                seekerDataDictionary.Add(currentTabName, tab.URL);
            }
            
            try
            {
                UpdateSeekerData(session, seekerDataDictionary); // For seeker data panel
            }
            catch(Exception e)
            {
                Log.Warn($"Unable to update seeker data for session: {session.SessionID} when adding custom tabs: {tabs.Stringify()}", e); // Failing to update the seeker data is not a show stopper
            }
        }

        private static List<ContextWindowTab> BuildContextWindowTabs(List<CustomTab> tabs)
        {
            int id = 1;
            return tabs.Where((tab) => tab != null).Select((tab) =>
            {
                tab.EnsureHasProtocol();
                return new ContextWindowTab(tab, id++);
            }).ToList();
        }

        // append text to seeker question
        public void AppendToQuestion(ISession session, string textToAppend)
        {
            try
            {
                session.Seeker.AppendToQuestion(textToAppend);

                var seekerDictionary = new Dictionary<string, string> { { "question", session.Seeker.Question } };
                UpdateSeekerData(session, seekerDictionary);

                DataLayer.SessionLoggingData.Instance.LogTryAppendSeekerQuestion(session.SessionID, textToAppend);
                session.IMQueue.OnNewSeekerQuestionProvided(session.SessionGuid, session.Seeker.Question);
            }
            catch (Exception e)
            {
                Log.Error($"Error appending text to seeker question for session {session.SessionID}", e);
            }
        }


        // All seeker info getter functions
        // These getter functions help protect the integrity of the Seeker Data object.
        public string GetSeekerFirstName(ISession session)
        {
            return session.Seeker.SeekerFirstName;
        }
        public string GetSeekerLastName(ISession session)
        {
            return session.Seeker.SeekerLastName;
        }
        public string GetSeekerEmail(ISession session)
        {
            return session.Seeker.Email;
        }

        public List<string> GetSeekerSkillTags(ISession session)
        {
            return session.Seeker.SkillTags;
        }

        public string GetSeekerReferrerUrl(ISession session)
        {
            return session.Seeker.ReferrerUrl;
        }

        public string GetSeekerQuestion(ISession session)
        {
            return session.Question;
        }

        public bool IsWebVisitor(ISession session)
        {
            return session.Seeker.IsWebSeeker;
        }

        public string GetSeekerSamAccountName(ISession session)
        {
            return session.Seeker.SamAccountName;
        }

        public bool IsFromRolloverQueue(ISession session) //If this session came from a rollover queue
        {
            return !string.IsNullOrEmpty(session.Seeker.RolledOverFromQueue);
        }

        public string GetUriOfQueueSeekerRolledOverFrom(ISession session) //A URI of the queue that this seeker rolled over from.
        {
            return session.Seeker.RolledOverFromQueue;
        }

        public bool IsFromRolloverSession(ISession session) //If this session is a re-run of a queued session that was logged out.
        {
            return !string.IsNullOrEmpty(session.Seeker.RolledOverFromSession);
        }

        public string GetGuidOfSessionSeekerRolledOverFrom(ISession session) //The Guid of the session that this session was re-run from.
        {
            return session.Seeker.RolledOverFromSession;
        }

        public string GetSeekerSipUri(ISession session)
        {
            return session.Seeker.SipUri;
        }

        public string GetSeekerIpAddress(ISession session) //IP Address of the seeker (only available if Web Visitor)
        {
            return session.Seeker.IPAddress;
        }

        public string GetSeekerDisplayName(ISession session)
        {
            return session.Seeker.SeekerDN;
        }

        /// <summary>
        /// Gets all details about how this session was routed, all available experts contacted, and whether or
        /// not they accepted.
        /// </summary>
        /// <returns>A list of RoutingRecords; each one containing info on a routing attempt.</returns>
        public List<RoutingRecord> GetRoutingHistory(ISession session)
        {
            return DB.GetSessionDetails(session.SessionID).RoutingHistory.Select(record => new RoutingRecord
            {
                Time = record.Timestamp.Value,
                ExpertName = record.ExpertName,
                Accepted = record.Accepted,
                DeclineReason = (RoutingRecord.ExpertResponse)record.DeclineReason
            }).ToList();
        }

        /// <summary>
        /// Gets the login names of all experts in the queue; both online and offline.
        /// </summary>
        /// <param name="queueId">The ID of the queue to be checked.</param>
        /// <returns>All experts in the queue; both offline and online</returns>
        public List<string> GetExpertsLoginNamesInQueue(int queueId)
        {
            try
            {
                return DB.GetQueueExperts(queueId).Select(expert => expert.LoginName).ToList();
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Exception getting queue expert login names for queue ID {0}: {1}", queueId, e);
            }

            return new List<string>();
        }

        /// <summary>
        /// Gets the email address of the expert for a particular session.
        /// </summary>
        /// <param name="session">The session to get the expert email for.</param>
        /// <returns>The email address of the expert connected with this session.</returns>
        public string GetExpertEmailAddress(ISession session)
        {
            try
            {
                return DB.GetSessionExpertEmail(session.SessionID);
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Exception getting queue expert email for session ID {0}: {1}", session.SessionID, e);
            }

            return string.Empty;
        }

        [Obsolete]
        public static bool IsOnPrem(ISession session)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            return true;
        }

        [Obsolete]
        public static bool IsOffice365(ISession session)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            return true;
        }
    }
}
