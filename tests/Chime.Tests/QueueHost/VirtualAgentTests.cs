/*
 * Integration test for a pre-conversation virtual agent that is compiled from C# source. The test
 * writes the EchoAgent source into Plugins, reloads virtual agents through the admin route, puts
 * the agent in the queue's pre-conversation slot and switches its status through SetStatus. While
 * the agent is disabled, a new guest simply waits. Once it is enabled, a Teams guest's chat goes
 * to the agent and its replies reach the guest, until the guest writes "agent", the agent
 * disconnects and the session is left Waiting. The source file is deleted in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Chime.Enums;
using Chime.Tests.Bots;
using DataLayer;
using QueueBot.Interfaces;
using Xunit;
using SessionState = Chime.Enums.SessionState;

namespace Chime.Tests.QueueHost
{
    /// <summary>
    /// Putting the class in the "Settings" collection keeps it from running in parallel with other
    /// tests that change queue settings.
    /// </summary>
    [Collection("Settings")]
    public class VirtualAgentTests
    {
        /// <summary>
        /// Source of the plugin, in a verbatim string where doubled quotes stand for single quotes.
        /// Load reports the name "Echo agent" and the PreConversation type, and IncomingSeekerOffer
        /// accepts every offer. On connect the agent sends the guest's question back with a prefix.
        /// It echoes every later message, except the exact text "agent", which calls
        /// DisconnectVirtualAgent and returns its result.
        /// </summary>
        private const string EchoAgent = @"using System;
public class EchoAgent : IVirtualAgent
{
    private IPluginManager _pm;
    public Tuple<bool, VirtualAgentProps> Load() { return Tuple.Create(true, new VirtualAgentProps(""Echo agent"", ""1.0"", VirtualAgentType.PreConversation)); }
    public bool UnLoad() { return true; }
    public void SetPluginManager(IPluginManager pm) { _pm = pm; }
    public VirtualAgentState GetState() { return VirtualAgentState.Online; }
    public bool IncomingSeekerOffer(int sessionId, string queueName, int queueID, string email, string question, PreviousSessionState? prevState) { return true; }
    public bool SeekerConnected(int sessionId) { _pm.SendIMToSeeker(sessionId, ""Echo agent here: "" + _pm.GetSeekerQuestion(sessionId)); return true; }
    public void SeekerDisconnected(int sessionId) { }
    public bool ReceiveMessage(int sessionId, string email, string msg)
    {
        if (msg == ""agent"") return _pm.DisconnectVirtualAgent(sessionId, true);
        _pm.SendIMToSeeker(sessionId, ""You said: "" + msg);
        return true;
    }
}";

        /// <summary>
        /// A .cs virtual agent in Plugins, loaded by the admin's ReloadVAs into the queue's pre-conversation slot, is not
        /// offered a guest while it is disabled; enabled (SetVAStatus), it reaches the queue host (run as LiveQueue runs
        /// it) through the queue pipe, the host offers it the next Teams guest before routing (SeekerStatus -2), the
        /// guest's messages go to it and its answers to the guest, until it hands the chat on to wait for an agent.
        /// </summary>
        [Fact]
        public async Task APreConversationVirtualAgentAnswersTheGuestThenHandsTheChatToTheQueue()
        {
            const string guest = "gus.guest@chimelocal.onmicrosoft.com";
            Directory.CreateDirectory("Plugins");
            // The source is written before the queue starts, and the reload below picks it up from
            // this path.
            File.WriteAllText("Plugins/EchoAgent.cs", EchoAgent);
            var live = new LiveQueue();
            try
            {
                await live.Start();
                // ReloadVAs must answer with a body containing "true".
                Assert.Contains("true", await (await live.Chime.PostAsync("Admin/ReloadVAs", null)).Content.ReadAsStringAsync());
                // The agent's id is found by the name its Load returns; Single throws unless
                // exactly one registered agent has that name.
                var vaId = VirtualAgentData.Instance.GetVirtualAgentList().Single(v => v.Name == "Echo agent").ID;
                // Reads the queue's agent slots, sets only the pre-conversation slot and writes
                // the whole set back, so other slots keep their values.
                var slots = QueueData.Instance.GetQueueVirtualAgents(live.Test.QueueId);
                slots.preConversation = vaId;
                QueueData.Instance.SetQueueVirtualAgent(live.Test.QueueId, slots);
                // Posts the new status, then waits until the queue host's extension manager has or
                // lacks a pre-conversation agent to match, because the change reaches the host
                // through its pipe.
                async Task SetStatus(bool enabled)
                {
                    Assert.Contains("true", await (await live.Post("Admin/SetVAStatus", new { vaid = vaId, setStatus = enabled })).Content.ReadAsStringAsync());
                    await QueueFlowTests.Until(() => live.Queue.ExtensionManager.HasVirtualAgentType(VirtualAgentType.PreConversation) == enabled);
                }

                await SetStatus(false);
                var unoffered = await live.Waiting("nora.night@chimelocal.onmicrosoft.com", "My screen is dark " + live.Test.QueueId);
                // While disabled, the agent is not offered the guest, who stays in plain Waiting.
                Assert.Equal(SessionState.Waiting, unoffered.State);

                await SetStatus(true);
                // The queue id is appended to the guest's texts so that the bot messages matched
                // below come from this run.
                var tag = " " + live.Test.QueueId;
                // Takes the bot's messages to the guest that contain the text and confirms that
                // the text is among them.
                async Task<bool> GuestReads(string text) => (await TeamsBotTests.BotSent(guest, a => a.ToString().Contains(text))).ToString().Contains(text);
                var sent = await TeamsBotTests.WriteAsTeamsUser(guest, live.Test.QueueId, "My printer is broken" + tag);
                // The agent's greeting repeats the guest's first message, because SeekerConnected
                // sends back the seeker's question.
                Assert.True(await GuestReads("Echo agent here: My printer is broken" + tag));
                var session = live.Queue.SessionList.GetSession(new ChatID((string)sent["conversationId"]));
                // The session belongs to the queue but is held in VirtualAgentWaiting while the
                // agent handles it.
                Assert.Equal(SessionState.VirtualAgentWaiting, session.State);

                await TeamsBotTests.WriteAsTeamsUser(guest, live.Test.QueueId, "It shows error 42" + tag);
                Assert.True(await GuestReads("You said: It shows error 42" + tag));
                // The text is sent without the suffix, because ReceiveMessage hands the chat on
                // only when the message equals "agent" exactly.
                await TeamsBotTests.WriteAsTeamsUser(guest, live.Test.QueueId, "agent");
                // The disconnect returns the session to Waiting, so it is queued for a human
                // agent.
                await QueueFlowTests.Until(() => session.State == SessionState.Waiting);
                Assert.Equal(SessionState.Waiting, session.State);
            }
            finally
            {
                // The plugin file is deleted so that later reloads in other tests do not load this
                // agent again.
                File.Delete("Plugins/EchoAgent.cs");
                await live.Stop();
            }
        }
    }
}
