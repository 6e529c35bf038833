using System;
using System.Collections.Generic;
using System.Linq;
using Chime.Seeker;
using Chime.Utils;
using DataLayer;
using DataLayer.Data;
using DataLayer.DTOs;
using DataLayer.DTOs.Queue;

namespace Chime.Tests.DataLayer
{
    /// <summary>
    /// A queue with two experts, made through the admin data calls the web admin uses. The licence is handed in as a
    /// LicenseKey object, after the check that parses key strings.
    /// </summary>
    public class TestQueue
    {
        public int QueueId { get; }
        public string CreatorUri { get; }
        public string AgentUri { get; }
        public int AgentId { get; }

        /// <param name="withBot">give the queue its own Teams bot (dispatcher) rather than the seeded placeholder</param>
        /// <param name="botId">the bot's app id (a new one when null) and <paramref name="botSecret"/> its password</param>
        public TestQueue(bool withBot = false, string botId = null, string botSecret = "bot-secret")
        {
            // Eight hex characters of a new guid keep names unique among tests sharing one
            // database.
            var tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            // The dispatcher used when no bot is asked for.
            var dispatcherId = 1;
            if (withBot)
            {
                botId = botId ?? Guid.NewGuid().ToString();
                using (var db = DataExtensions.GetContext())
                {
                    // A bot id already in the database is reused as it is, so botSecret only takes
                    // effect when the dispatcher is first created.
                    if (!db.Channels.Any(c => c.URI == botId))
                        AdminData.Instance.CreateDispatcher(new CreateDispatcherModel { sip = botId, description = "Bot " + tag, accountType = 1, platformType = PlatformTypes.Teams, server = "", username = "bot" + tag, password = botSecret, domain = "", email = "" });
                    dispatcherId = db.Channels.Single(c => c.URI == botId).ChannelID;
                }
            }
            // The creator is an administrator and becomes the queue's manager. The agent is
            // neither.
            CreatorUri = CreateExpert("manager" + tag, true);
            AgentUri = CreateExpert("agent" + tag, false);
            AgentId = AdminData.Instance.GetExpertID(AgentUri);

            // A licence for 5 experts that runs out 30 days from now. Its id is then found by its
            // unique key.
            var key = new LicenseKey { Key = "test-licence-" + tag, NumberExpertsProvisioned = 5, ExpirationDate = DateTime.UtcNow.AddDays(30) };
            AdminData.Instance.AddLicenses(new[] { key });
            int licenseId;
            using (var db = DataExtensions.GetContext())
            {
                licenseId = db.Licenses.Single(l => l.Key == key.Key).LicenseID;
            }

            QueueId = QueueData.Instance.CreateQueue(new QueueBasicSettings { name = "Help desk " + tag, description = "IT help", queueMode = 1, language = 1, license = licenseId, dispatcherID = dispatcherId }, CreatorUri);
            // The manager gets priority 1 and the agent priority 2.
            QueueData.Instance.AddExpertsToQueue(QueueId, new[]
            {
                new global::DataLayer.DTOs.QueueExpert { id = AdminData.Instance.GetExpertID(CreatorUri), priority = 1, isManager = true },
                new global::DataLayer.DTOs.QueueExpert { id = AgentId, priority = 2 }
            }, null);
        }

        /// <summary>
        /// Logs a web guest's session as the queue host does: the guest asks, the agent accepts and answers, the
        /// session ends. Returns the session's guid.
        /// </summary>
        public string LogAnsweredSession(string question, string answer)
        {
            var guid = Guid.NewGuid().ToString();
            var seeker = SeekerFactory.CreateSeeker("guest@web.chime.test", new Dictionary<string, string>
            {
                { "webVisitor", "true" }, { "firstName", "Grace" }, { "lastName", "Guest" }, { "email", "grace@example.com" }, { "question", question }
            });
            var log = SessionLoggingData.Instance;
            // The seeker needs its id before the session is logged against it. The later steps
            // follow the session's order: the agent accepts before answering, and the connected
            // time is logged before the end.
            seeker.SetSeekerId(log.LogCreateOrUpdateSeeker(seeker));
            var sessionId = log.LogCreateSession(QueueId, guid, seeker);
            log.LogMessage(sessionId, seeker.SipUri, question, true);
            log.LogExpertAccept(sessionId, AgentUri, TimeSpan.FromSeconds(20));
            log.LogMessage(sessionId, AgentUri, answer, false);
            // A 20 s wait to accept and 3 minutes connected.
            log.LogConnectedTime(sessionId, TimeSpan.FromMinutes(3));
            log.LogSessionEnd(sessionId);
            return guid;
        }

        private static string CreateExpert(string name, bool isAdmin)
        {
            var uri = $"sip:{name}@chime.test";
            AdminData.Instance.CreateExpert(new CreateExpertModel { sip = uri, firstName = name, lastName = "Tester", email = $"{name}@chime.test", loginName = name, maxConcur = 2, maxDay = 20, isAdmin = isAdmin, organizationName = "Default" }, null);
            return uri;
        }
    }
}
