/*
 * Integration tests that drive a live queue through Chime's HTTP routes as agent and as manager,
 * and check that the queue host acts on each request. The first test enables chat transcripts on
 * the queue and points the SMTP settings at a local sink. It then creates a standard reply and a
 * tag and connects a Teams guest to the agent. Finally it sends the reply, tags, resolves and ends
 * the session, checking what the guest receives, the stored session row and the mailed transcript,
 * and restores the SMTP settings in finally. The second test picks, completes, assigns and kills
 * sessions from the dashboard, and checks both the live session state and the state recorded for
 * each.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Chime.Settings;
using Chime.Tests.Bots;
using Chime.Tests.HealthMonitor;
using DataLayer;
using DataLayer.Data;
using Newtonsoft.Json.Linq;
using Xunit;
using SessionState = Chime.Enums.SessionState;

namespace Chime.Tests.QueueHost
{
    /// <summary>
    /// What agents and managers do with a live queue's sessions through Chime's routes, carried to the queue host
    /// through its pipe.
    /// </summary>
    [Collection("Settings")]
    public class SessionToolsTests
    {
        /// <summary>
        /// On a connected session, the agent sends a standard reply made through /Queue/{id}/reply, which reaches the
        /// guest in Teams; tags and resolves the session; ends it, and the transcript is mailed to the guest.
        /// </summary>
        [Fact]
        public async Task AnAgentsSessionToolsReachTheGuestAndTheSessionsRecordAndItsEndMailsTheTranscript()
        {
            const string guest = "gus.guest@chimelocal.onmicrosoft.com";
            var live = new LiveQueue();
            using (var db = DataExtensions.GetContext())
            {
                // Transcripts are switched on in the database before the live queue starts, so
                // that ending the session below mails a transcript.
                db.Queues.Single(q => q.QueueID == live.Test.QueueId).EnableChatTranscripts = true;
                db.SubmitChanges();
            }
            // SmtpSink listens on its own local port and collects each message it receives in
            // Messages.
            var sink = new SmtpSink();
            // The static SMTP settings are saved here and restored in finally, so other tests that
            // read them see the original server.
            var (server, port) = (ChimeSettings.Smtp.SmtpServer, ChimeSettings.Smtp.SmtpPort);
            (ChimeSettings.Smtp.SmtpServer, ChimeSettings.Smtp.SmtpPort) = ("127.0.0.1", sink.Port);
            try
            {
                await live.Start();
                // Including the queue id makes the reply text unique, so the lookups by body below
                // cannot match a reply from another test.
                var text = "Please restart the printer, queue " + live.Test.QueueId;
                await live.Post($"Queue/{live.Test.QueueId}/reply", new JObject { ["queueID"] = live.Test.QueueId, ["reply"] = new JObject { ["name"] = "Restart", ["description"] = "", ["type"] = 2, ["languageID"] = 1, ["body"] = text } });
                // The reply's id is found by reading the queue's replies back and matching on the
                // body.
                var reply = JArray.Parse(await live.Chime.GetStringAsync($"Queue/{live.Test.QueueId}/replies")).First(r => (string)r["body"] == text);
                // The tag route's response body is parsed to get the new tag's TagId.
                var tag = JObject.Parse(await (await live.Post($"Queue/{live.Test.QueueId}/tag", new JObject { ["QueueId"] = live.Test.QueueId, ["Tag"] = "Printers" })).Content.ReadAsStringAsync());

                // Waiting returns a session that is waiting for an agent.
                var session = await live.Waiting(guest, "My printer is broken");
                // The following dashboard and session routes are called as the queue's agent.
                live.SignInAs(agent: true);
                Assert.True((await live.Post($"Dashboard/{live.Test.QueueId}/PickSession", new JObject { ["guid"] = session.SessionGuid })).IsSuccessStatusCode);
                // The pick reaches the queue host through its pipe, so the test polls until the
                // session is Connected.
                await QueueFlowTests.Until(() => session.State == SessionState.Connected);

                // The reply is referenced only by its id; the text the guest receives comes from
                // the stored reply body.
                Assert.True((await live.Post("Session/SendStandardReply", new JObject { ["QueueId"] = live.Test.QueueId, ["SessionGuid"] = session.SessionGuid, ["ReplyId"] = reply["id"] })).IsSuccessStatusCode);
                // BotSent is given a predicate for a message containing the reply text, and the
                // assertion then requires such a message among those returned.
                Assert.Contains(await TeamsBotTests.BotSent(guest, a => a.Any(m => m.ToString().Contains(text))), m => m.ToString().Contains(text));
                await live.Post("Session/TagSession", new JObject { ["sessionGuid"] = session.SessionGuid, ["TagId"] = tag["TagId"] });
                await live.Post("Session/ResolveSession", new JObject { ["sessionGuid"] = session.SessionGuid, ["IsResolved"] = true });
                using (var db = DataExtensions.GetContext())
                {
                    // Single fails unless exactly one stored row has the session's id.
                    var stored = db.Sessions.Single(s => s.SessionID == session.SessionID);
                    Assert.True(stored.Resolved);
                    // Exactly one tag join must exist, and its id must match the tag created
                    // above.
                    Assert.Equal((int)tag["TagId"], stored.SessionTagJoins.Single().SessionTagID);
                }

                // The end route takes both the numeric session id and its GUID.
                await live.Post("Session/EndSession", new JObject { ["sessionId"] = session.SessionID, ["guid"] = session.SessionGuid });
                await QueueFlowTests.Until(() => session.State == SessionState.Left);
                Assert.Equal(SessionState.Left, session.State);
                // The transcript mail arrives after the session ends, so the test waits for the
                // sink to hold at least one message.
                await QueueFlowTests.Until(() => !sink.Messages.IsEmpty);
                // The mail must be addressed to the guest and contain the agent's standard reply,
                // so the transcript includes the agent's side of the chat.
                Assert.Contains(sink.Messages, m => m.Contains("To: " + guest) && m.Contains(text));
            }
            finally
            {
                (ChimeSettings.Smtp.SmtpServer, ChimeSettings.Smtp.SmtpPort) = (server, port);
                // Stop runs even when an assertion fails, after the SMTP settings have been put
                // back.
                await live.Stop();
            }
        }

        /// <summary>
        /// A manager's dashboard controls on a live queue: an agent picks a waiting session and a manager completes it;
        /// a manager assigns another to the agent and kills it; the queue host carries out each.
        /// </summary>
        [Fact]
        public async Task TheDashboardsPickAssignCompleteAndKillAreCarriedOutByTheQueueHost()
        {
            var live = new LiveQueue();
            try
            {
                await live.Start();
                var picked = await live.Waiting("nora.night@chimelocal.onmicrosoft.com", "My screen is dark");
                live.SignInAs(agent: true);
                // The agent picks the waiting session through the dashboard route, which names the
                // queue in its path.
                Assert.True((await live.Post($"Dashboard/{live.Test.QueueId}/PickSession", new JObject { ["guid"] = picked.SessionGuid })).IsSuccessStatusCode);
                await QueueFlowTests.Until(() => picked.State == SessionState.Connected);
                // The picked session must be connected to this queue's test agent, compared by the
                // expert's Uri.
                Assert.Equal(live.Test.AgentUri, picked.Expert?.Uri);
                // Signs in as the manager, not the agent, for the complete and kill requests.
                live.SignInAs(agent: false);
                await live.Post("Dashboard/CompleteSession", new JObject { ["guid"] = picked.SessionGuid });
                await QueueFlowTests.Until(() => picked.State == SessionState.Left);
                // In memory the session only shows Left; the recorded state tells a manager's
                // Complete apart and must be Completed.
                Assert.Equal(SessionState.Completed, DashboardData.Instance.GetSessionDetails(picked.SessionID).SessionState);

                var assigned = await live.Waiting("sam.agent@chimelocal.onmicrosoft.com", "My mouse is gone");
                // Assign names the agent in the route, so the session connects without the agent
                // picking it.
                Assert.True((await live.Post($"Dashboard/{live.Test.QueueId}/AssignSession/{live.Test.AgentId}", new JObject { ["guid"] = assigned.SessionGuid })).IsSuccessStatusCode);
                await QueueFlowTests.Until(() => assigned.State == SessionState.Connected);
                Assert.Equal(live.Test.AgentUri, assigned.Expert?.Uri);
                await live.Post("Dashboard/KillSession", new JObject { ["guid"] = assigned.SessionGuid });
                await QueueFlowTests.Until(() => assigned.State == SessionState.Left);
                // A kill also leaves the live session Left, but it is recorded as Disconnected
                // rather than Completed.
                Assert.Equal(SessionState.Disconnected, DashboardData.Instance.GetSessionDetails(assigned.SessionID).SessionState);
            }
            finally
            {
                await live.Stop();
            }
        }
    }
}
