/*
 * Integration tests that point one queue's routing at a rollover queue and check where a guest's
 * chat goes. The first test runs a live queue with no agent available and a one-second seeker
 * timeout. It joins a second host pipe for the rollover queue, records the activities and seeker
 * data that pipe receives, and sends Teams messages until they arrive there. The second test reads
 * the web client's status endpoint while it toggles the rollover queue's availability. Each test
 * leaves its joined pipes, disposes its hosts and stops the live queue in finally, so a failed
 * assertion leaves none of them running.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Chime.Tests.Bots;
using Chime.Tests.DataLayer;
using Chime.Tests.Web;
using ChimeSH;
using DataLayer;
using DataLayer.Data;
using Microsoft.Bot.Schema;
using Newtonsoft.Json.Linq;
using QueueBot.Interfaces;
using Xunit;
using SessionState = Chime.Enums.SessionState;

namespace Chime.Tests.QueueHost
{
    /// <summary>
    /// Putting the class in the xUnit "Settings" collection keeps it from running in parallel with
    /// other tests there, which matters because it changes queue routing settings.
    /// </summary>
    [Collection("Settings")]
    public class RolloverTests
    {
        /// <summary>
        /// A Teams guest whom no agent answers in time is rolled over to its rollover queue, which its host reports
        /// available; the guest's next message reaches the rollover queue's host and opens no new session in the first queue, and
        /// the rollover queue keeps the seeker data that links the chat to the first session.
        /// </summary>
        [Fact]
        public async Task AfterARolloverTheGuestsNextMessageReachesTheRolloverQueue()
        {
            const string guest = "nora.night@chimelocal.onmicrosoft.com";
            var live = new LiveQueue();
            var rollover = new TestQueue(withBot: true, botId: LiveQueue.Bot);
            var routing = QueueData.Instance.GetRoutingSettingsForQueue(live.Test.QueueId);
            (routing.RolloverQueueId, routing.SeekerTimeoutSeconds) = (rollover.QueueId, 1);
            // The settings are written back before live.Start, so they are in place when the queue
            // begins routing.
            QueueData.Instance.UpdateRoutingSettingsForQueue(live.Test.QueueId, routing);
            // ConcurrentQueue lets the pipe's event handlers add items while the Until loops below
            // read them.
            var received = new ConcurrentQueue<Activity>();
            var seekerData = new ConcurrentQueue<System.Collections.Generic.Dictionary<string, string>>();
            // Stays null until Join succeeds, which is why the finally block disposes it with ?.
            LyncOnlineQueue.PipeIpcClient host = null;
            try
            {
                // With no agent available, nobody answers the guest, so the one-second timeout can
                // expire and move the chat on.
                await live.Start(agentAvailable: false);
                host = await LiveQueue.Join(rollover.QueueId);
                host.ActivityRecieved += (s, a) => received.Enqueue(a);
                host.SeekerDataRecieved += (s, e) => seekerData.Enqueue(e.SeekerData);
                // The rollover queue is reported available, and the test waits until the
                // availability map shows it, before the guest writes.
                host.SignalQueueAvailability(rollover.QueueId, true);
                await QueueFlowTests.Until(() => Chime.IPC.QueueAvailabilityMap.GetAvailability(rollover.QueueId));

                // Appending the rollover queue's id makes the text unique to this run, so an
                // activity left over from another test cannot satisfy the checks.
                var sent = await TeamsBotTests.WriteAsTeamsUser(guest, live.Test.QueueId, "Is anyone there? " + rollover.QueueId);
                ISession first = null;
                // Caches the first session once it appears (first ?? ...), then also requires the
                // text at the rollover host and the session to be past Waiting but not TimedOut;
                // `is var state` binds the state for both comparisons.
                await QueueFlowTests.Until(() => (first = first ?? live.Queue.SessionList.GetSession(new ChatID((string)sent["conversationId"]))) != null
                    && received.Any(a => a.Text == "Is anyone there? " + rollover.QueueId)
                    && SessionCache.Instance.GetSessionState(live.Test.QueueId, first.SessionID) is var state && state != SessionState.Waiting && state != SessionState.TimedOut);
                Assert.Contains(received, a => a.Text == "Is anyone there? " + rollover.QueueId);

                // The second message still goes to the first queue's id; the assertions check that
                // it reaches the rollover host all the same.
                await TeamsBotTests.WriteAsTeamsUser(guest, live.Test.QueueId, "It is urgent " + rollover.QueueId);
                await QueueFlowTests.Until(() => received.Any(a => a.Text == "It is urgent " + rollover.QueueId));
                Assert.Contains(received, a => a.Text == "It is urgent " + rollover.QueueId);
                // The most recent seeker data sent to the rollover host must carry the first
                // session's GUID under "rolloverFromSession".
                Assert.Equal(first.SessionGuid, seekerData.Last()?["rolloverFromSession"]);
                using (var db = DataExtensions.GetContext())
                {
                    // Exactly one session row for the first queue shows that the second message
                    // opened no new session there.
                    Assert.Equal(1, db.Sessions.Count(s => s.QueueID == live.Test.QueueId));
                }
            }
            finally
            {
                LiveQueue.Leave(rollover.QueueId);
                host?.Dispose();
                await live.Stop();
            }
        }

        /// <summary>The web client's status shows a closed queue open while its rollover queue is open, and closed with it.</summary>
        [Fact]
        public async Task AClosedQueueIsShownOpenOnlyWhileItsRolloverQueueIsOpen()
        {
            var closed = new TestQueue();
            var rollover = new TestQueue();
            var routing = QueueData.Instance.GetRoutingSettingsForQueue(closed.QueueId);
            routing.RolloverQueueId = rollover.QueueId;
            QueueData.Instance.UpdateRoutingSettingsForQueue(closed.QueueId, routing);
            var hosts = new[] { await LiveQueue.Join(closed.QueueId), await LiveQueue.Join(rollover.QueueId) };
            try
            {
                // Starts the web app at a fixed local address, signed in with the closed queue's
                // test user, and disposes it at the end of the block.
                using (SignedInStartup.Start("http://127.0.0.1:18087/Chime/", closed))
                using (var client = new HttpClient { BaseAddress = new System.Uri("http://127.0.0.1:18087/Chime/") })
                {
                    // GetStatus returns a JSON array; the entry whose Item1 is the closed queue's
                    // id is selected, and its Item3 is read as the shown-open flag. Single throws
                    // unless exactly one entry matches.
                    async Task<bool> ShownOpen() => (bool)JArray.Parse(await client.GetStringAsync("webclient/GetStatus")).Single(q => (int)q["Item1"] == closed.QueueId)["Item3"];
                    // The closed queue is set unavailable and its rollover available, so any
                    // "open" reading can only come from the rollover.
                    QueueController.SetQueueAvailability(closed.QueueId, false);
                    QueueController.SetQueueAvailability(rollover.QueueId, true);
                    Assert.True(await ShownOpen());

                    // Closing the rollover queue too must flip the closed queue's shown status to
                    // closed.
                    QueueController.SetQueueAvailability(rollover.QueueId, false);
                    Assert.False(await ShownOpen());
                }
            }
            finally
            {
                LiveQueue.Leave(closed.QueueId);
                LiveQueue.Leave(rollover.QueueId);
                foreach (var host in hosts)
                {
                    host.Dispose();
                }
            }
        }
    }
}
