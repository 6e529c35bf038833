/*
 * Stores virtual agent definitions and the bots attached to queues, reached through a lazily
 * created singleton whose SQL implementation opens and disposes a data context in each method. New
 * agents start disabled with a timeout of 3000 and are identified by name plus version; later
 * calls address them by the numeric ID that creation or GetVirtualAgentID returns. FileName also
 * serves as a marker. ClearFileNameColumns sets every row to FileNotFound, UpdateVirtualAgent
 * writes the caller's file name back, and DisableFileNotFoundVirtualAgents turns off the rows that
 * still hold the marker. Queue bot rows carry a conversation stage that AddBot sets at first and
 * SetBotStage changes for a whole queue at once.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Text;
using DataLayer.Data;
using DataLayer.DTOs;
using DataLayer.DTOs.Queue;
using log4net;

namespace DataLayer
{
    using DataLayer.Data;
    #region Virtual Agent Data
    public abstract class VirtualAgentData
    {
        public static IVirtualAgentData Instance { get { return Lazy.Value; } }
        protected VirtualAgentData() { }
        private static DataSourceType _dataSourceType = DataSourceType.SQL;
        /// <summary>
        /// Built on the first read of Instance; only the SQL case yields an object. An exception
        /// from the other cases is cached by Lazy and thrown again on each later read.
        /// </summary>
        private static readonly Lazy<IVirtualAgentData> Lazy = new Lazy<IVirtualAgentData>(() => {
            switch(_dataSourceType)
            {
                case DataSourceType.SQL:
                    return new SQLVirtualAgentData();
                case DataSourceType.SQLite:
                    throw new NotImplementedException();
                default:
                    throw new NotSupportedException($"VirtualAgentData._dataSourceType = {_dataSourceType}");
            }
        });
    }
    #endregion

    #region SQL Data

    public class SQLVirtualAgentData : IVirtualAgentData
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Value stored in FileName for agents whose file has not been recorded;
        /// DisableFileNotFoundVirtualAgents matches rows on exactly this value.
        /// </summary>
        private const string FileNotFound = "";
        public int CreateVirtualAgent(VirtualAgentProps vaData)
        {
            using (var context = DataExtensions.GetContext())
            {
                // Name and version together must be unique: a match on both throws, while the same
                // name with a different version is allowed.
                if (context.VirtualAgents.Any(va => va.Name == vaData.Name && va.Version == vaData.Version))
                {
                    throw new ArgumentException($"A virtual agent named {vaData.Name} and version {vaData.Version} already exists", "vaData");
                }

                if (vaData.Name == null || vaData.Version == null)
                {
                    throw new ArgumentNullException(nameof(vaData), "A virtual agent must have a name and version");
                }

                // Enable starts false, so a new agent stays off until SetVirtualAgentStatus turns
                // it on. Timeout starts at 3000 and can be changed through SetVATimeout, which
                // accepts only positive values.
                VirtualAgent va = new VirtualAgent()
                {
                    Name = vaData.Name,
                    Version = vaData.Version,
                    Description = vaData.Description,
                    FileName = vaData.FileName,
                    Author = vaData.Author,
                    Type = (int)vaData.Type,
                    Enable = false,
                    Timeout = 3000,
                };

                context.VirtualAgents.InsertOnSubmit(va);
                context.SubmitChanges();

                // ID is read after SubmitChanges has run the insert.
                return va.ID;
            }
        }

        public int GetVirtualAgentID(VirtualAgentProps vaData)
        {
            using (var context = DataExtensions.GetContext())
            {
                VirtualAgent va = context.VirtualAgents.FirstOrDefault(v => v.Name == vaData.Name && v.Version == vaData.Version);
                if (va == null)
                {
                    // On a miss, every agent row is written to the error log before the exception
                    // is thrown, one line per row with ID, name, version and file name, so the log
                    // shows which name and version pairs do exist.
                    var rows = context.VirtualAgents.ToList();
                    StringBuilder sb = new StringBuilder("Database virtual agents:\r\n");
                    foreach (var row in rows)
                    {
                        sb.AppendLine($"\t{row.ID} {row.Name} {row.Version} {row.FileName}");
                    }
                    Log.Error($"No virtual agent found with Name {vaData.Name} and version {vaData.Version}\r\n{sb}");
                    throw new ArgumentException("No virtual agent found with Name " + vaData.Name + " and version " + vaData.Version, "vaData");
                }
                return va.ID;
            }
        }

        public void ClearFileNameColumns()
        {
            using (var context = DataExtensions.GetContext())
            {
                // Loads every agent and overwrites FileName on each, then saves them in one
                // SubmitChanges. Any agent whose file name is not written again afterwards counts
                // as not found for DisableFileNotFoundVirtualAgents.
                foreach (var virtualAgent in context.VirtualAgents)
                {
                    virtualAgent.FileName = FileNotFound;
                }
                context.SubmitChanges();
            }
        }

        public QueueVirtualAgents GetEnabledVirtualAgentsForQueue(int queueId)
        {
            using (var context = DataExtensions.GetContext())
            {
                Queue queue = context.GetQueue(queueId);
                if (queue == null)
                {
                    Log.Warn($"No queue with QueueId {queueId}");
                    // A missing queue gives an empty result with a warning rather than an
                    // exception.
                    return new QueueVirtualAgents();
                }
                var virtualAgents = new QueueVirtualAgents(queue);

                // Each of the four slots is cleared when its agent is unset or disabled, so
                // callers see only enabled agents. For example, a queue with an enabled PreVA and
                // a disabled PostVA keeps preConversation and gets a null postConversational.
                if (queue.PreVA == null || !queue.PreVA.Enable)
                    virtualAgents.preConversation = null;

                if (queue.ConvVA == null || !queue.ConvVA.Enable)
                    virtualAgents.conversational = null;

                if (queue.PostVA == null || !queue.PostVA.Enable)
                    virtualAgents.postConversational = null;

                if (queue.AgentConnectedVA == null || !queue.AgentConnectedVA.Enable)
                    virtualAgents.agentConnected = null;

                return virtualAgents;
            }
        }

        public void DisableFileNotFoundVirtualAgents()
        {
            try
            {
                using (var context = DataExtensions.GetContext())
                {
                    // Only the Enable flag changes; the rows keep their marker.
                    List<VirtualAgent> allNotFound = context.VirtualAgents.Where(va => va.FileName == FileNotFound)
                        .ToList();
                    foreach (var va in allNotFound)
                    {
                        va.Enable = false;
                    }
                    context.SubmitChanges();
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so a database error leaves the agents
                // unchanged and never reaches the caller.
                Log.Error("Exception at DisableUnloadedVirtualAgents: " + ex.Message);
            }
        }

        public VirtualAgentProps GetVirtualAgent(int vaId)
        {
            using (var context = DataExtensions.GetContext())
            {
                VirtualAgent va = context.VirtualAgents.FirstOrDefault(v => v.ID == vaId);
                if (va == null)
                {
                    throw new ArgumentException($"No virtual agent found with ID {vaId}", "vaId");
                }
                // Nulls are replaced only on the tracked entity, so the returned props carry empty
                // strings. No SubmitChanges follows, so the row itself is not written.
                if (va.Description == null)
                    va.Description = String.Empty;
                if (va.Author == null)
                    va.Author = String.Empty;
                return new VirtualAgentProps(va.Name, va.Version, (VirtualAgentType)va.Type, va.Description, va.Author,
                    va.FileName);
            }
        }

        public void UpdateVirtualAgent(int vaId, VirtualAgentProps vaProps, StringBuilder sb)
        {
            using (var context = DataExtensions.GetContext())
            {
                VirtualAgent virtualAgent = context.VirtualAgents.FirstOrDefault(v => v.ID == vaId);
                if (virtualAgent == null)
                {
                    throw new ArgumentException($"No Virtual Agent with ID {vaId}", "vaId");
                }
                // Name and Version are not written, so the agent keeps its identity. Only these
                // four columns change; Enable and Timeout are left as they are.
                virtualAgent.Author = vaProps.Author;
                virtualAgent.Description = vaProps.Description;
                virtualAgent.FileName = vaProps.FileName;
                virtualAgent.Type = (int)vaProps.Type;
                context.SubmitChanges();
                // The note goes to the caller's builder when one is given; otherwise it goes to
                // the debug log.
                if (sb != null)
                    sb.Append("\n\t\tUpdated db columns Author, Description, FileName, and Type for virtual agent '" +
                              vaProps.Name + " version " + vaProps.Version + "'");
                else
                    Log.Debug("Updated db columns Author, Description, FileName, and Type for virtual agent '" +
                              vaProps.Name + " version " + vaProps.Version + "'");
            }
        }

        public void SetVirtualAgentStatus(int virtualAgentID, bool status)
        {
            using (var context = DataExtensions.GetContext())
            {
                VirtualAgent virtualAgent = context.VirtualAgents.FirstOrDefault(v => v.ID == virtualAgentID);
                if (virtualAgent == null)
                {
                    throw new ArgumentException($"No virtual agent with ID {virtualAgentID} found",
                        "virtualAgentID");
                }
                // Changes only Enable, the same flag that GetEnabledVirtualAgentsForQueue and
                // DisableFileNotFoundVirtualAgents read.
                virtualAgent.Enable = status;
                context.SubmitChanges();
                if (status)
                    Log.Debug("Virtual agent " + virtualAgent.Name + " " + virtualAgent.Version + " enabled");
                else
                    Log.Debug("Virtual agent " + virtualAgent.Name + " " + virtualAgent.Version + " disabled");
            }
        }

        public List<ChimeVirtualAgent> GetVirtualAgentList()
        {
            using (var context = DataExtensions.GetContext())
            {
                // ToList runs the query while the context is still open; deferring it past the
                // using block would use a disposed context.
                return context.VirtualAgents.Select(v => new ChimeVirtualAgent(v)).ToList();
            }
        }

        public List<ChimeVirtualAgentTable> GetVirtualAgentTable()
        {
            using (var context = DataExtensions.GetContext())
            {
                return context.VirtualAgents.Select(v => new ChimeVirtualAgentTable(v)).ToList();
            }
        }

        public int GetVirtualAgentTimeout(int vaId)
        {
            using (var context = DataExtensions.GetContext())
            {
                // Throws rather than returning a default when the ID is unknown.
                VirtualAgent agent = context.VirtualAgents.FirstOrDefault(v => v.ID == vaId);
                if (agent == null)
                    throw new ArgumentException($"No virtual agent with ID: {vaId}", "vaId");
                return agent.Timeout;
            }
        }

        public void SetVATimeout(int vaId, int timeout)
        {
            // Checked before any database work, so a zero or negative timeout throws
            // ArgumentOutOfRangeException without opening a context.
            if (timeout <= 0)
                throw new ArgumentOutOfRangeException(nameof(timeout), timeout, "Timeout must be greater than 0");
            using (var context = DataExtensions.GetContext())
            {
                VirtualAgent agent = context.VirtualAgents.FirstOrDefault(v => v.ID == vaId);
                if (agent == null)
                    throw new ArgumentException($"No virtual agent with ID {vaId}", "vaId");
                agent.Timeout = timeout;
                context.SubmitChanges();
            }
        }
        #region Conversational Agent Methods

        public List<BotRegistryInfo> GetAvailableBots()
        {
            using (var context = DataExtensions.GetContext())
            {
                // Every registry entry is returned, each built with false as the second
                // constructor argument; no filtering by queue is done here.
                return context.BotRegistries.Select(b => new BotRegistryInfo(b, false)).ToList();
            }
        }

        public void RemoveAllBotsFromQueue(int queueId)
        {
            using (var context = DataExtensions.GetContext())
            {
                // Deletes all of the queue's bot rows in one submit; a queue with no bots submits
                // nothing and does not throw.
                var bots = context.QueueBots.Where(b => b.QueueId == queueId);
                context.QueueBots.DeleteAllOnSubmit(bots);
                context.SubmitChanges();
            }
        }

        public void RemoveBotFromQueue(int queueId, int queueBotId)
        {
            using (var context = DataExtensions.GetContext())
            {
                // Both ids must match, so a bot id that belongs to another queue throws just as an
                // unknown id does.
                QueueBot queueBot = context.QueueBots.FirstOrDefault(b => b.QueueId == queueId && b.ID == queueBotId);
                if (queueBot == null)
                    throw new InvalidOperationException($"No bot exists with ID={queueBotId} for queue {queueId}");
                context.QueueBots.DeleteOnSubmit(queueBot);
                context.SubmitChanges();
            }
        }

        public void AddBot(int queueId, int userId, DateTime creationTime, BotRegistryInfo info)
        {
            using (var context = DataExtensions.GetContext())
            {
                // A registry entry can be attached to a queue only once; a repeat throws before
                // any insert happens.
                if (context.QueueBots.Any(b => b.QueueId == queueId && b.BotRegistryId == info.RegistryId))
                    throw new InvalidOperationException("Bot " + info.BotName + " is already added to the queue");

                // New bots start at the BeforeWelcomeMessage stage, which SetBotStage later
                // changes for all bots of the queue.
                QueueBot bot = new QueueBot()
                {
                    QueueId = queueId,
                    BotRegistryId = info.RegistryId,
                    AddedBy = userId,
                    AddedUtc = creationTime,
                    ConversationStage =  (int)BotStage.BeforeWelcomeMessage
                };
                context.QueueBots.InsertOnSubmit(bot);
                context.SubmitChanges();
            }
        }

        public void SetBotStage(int queueId, BotStage stage)
        {
            using (var context = DataExtensions.GetContext())
            {
                // All bots of the queue move to the same stage together. For example, a queue with
                // three bots has all three set to stage, while a queue with none returns without
                // submitting.
                List<QueueBot> bots = context.QueueBots.Where(b => b.QueueId == queueId).ToList();
                if (bots.Count == 0)
                    return;
                foreach (QueueBot bot in bots)
                    bot.ConversationStage = (int)stage;
                context.SubmitChanges();
            }
        }
        #endregion

    }

    #endregion

}
