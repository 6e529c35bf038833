using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using Chime.Enums;
using Chime.IPC;
using Chime.Tests.DataLayer;
using Chime.Tests.Web;
using Chime.Utils;
using ChimeSH;
using DataLayer;
using LyncOnlineQueue;
using Microsoft.Bot.Schema;
using Newtonsoft.Json;
using QueueBot.Core;
using QueueBot.Interfaces;
using QueueBot.Teams;
using Xunit;
using SessionState = Chime.Enums.SessionState;

namespace Chime.Tests.QueueHost
{
    [Collection("Settings")]
    public class VirtualAgentTests
    {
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
        /// A .cs virtual agent in Plugins, loaded by the admin's ReloadVAs and enabled (SetVAStatus) in the queue's
        /// pre-conversation slot, reaches the queue host through the queue pipe; the host offers it a guest before
        /// routing (SeekerStatus -2), the guest's messages go to it and its answers to the guest, until it hands the
        /// chat on to wait for an agent. The queue's licence is handed in after the check, as in QueueFlowTests.
        /// </summary>
        [Fact]
        public async Task APreConversationVirtualAgentAnswersTheGuestThenHandsTheChatToTheQueue()
        {
            Directory.CreateDirectory("Plugins");
            File.WriteAllText("Plugins/EchoAgent.cs", EchoAgent);
            var test = new TestQueue(withBot: true);
            IpcSender.SendMessage = m => { };
            var toGuest = new ConcurrentQueue<Activity>();
            ConversationSink.Instance.ActivityEnqueued += (s, a) => toGuest.Enqueue(a);
            ExpertPool.Instance.UpdatePool();
            var queue = await LiveQueue.Licensed(test.QueueId);
            var host = await LiveQueue.Join(test.QueueId);
            var program = FormatterServices.GetUninitializedObject(typeof(LyncOnlineQueue.LyncOnlineQueue));
            program.GetType().GetField("_queue", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(program, queue);
            program.GetType().GetField("_queueId", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(program, test.QueueId);
            void Run(string method) => program.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(program, null);
            host.TurnOnVirtualAgentsForQueue += (s, e) => Run("TurnOnVirtualAgentsForQueue");
            host.UpdateVirtualAgentsForQueue += (s, e) => Run("UpdateVirtualAgentsForQueue");
            try
            {
                using (SignedInStartup.Start("http://127.0.0.1:18190/Chime/", test))
                using (var chime = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:18190/Chime/") })
                {
                    Assert.Contains("true", await (await chime.PostAsync("Admin/ReloadVAs", null)).Content.ReadAsStringAsync());
                    var vaId = VirtualAgentData.Instance.GetVirtualAgentList().Single(v => v.Name == "Echo agent").ID;
                    var slots = QueueData.Instance.GetQueueVirtualAgents(test.QueueId);
                    slots.preConversation = vaId;
                    QueueData.Instance.SetQueueVirtualAgent(test.QueueId, slots);
                    var enabled = await chime.PostAsync("Admin/SetVAStatus", new StringContent($"{{\"vaid\": {vaId}, \"setStatus\": true}}", Encoding.UTF8, "application/json"));
                    Assert.Contains("true", await enabled.Content.ReadAsStringAsync());
                }
                await QueueFlowTests.Until(() => queue.ExtensionManager.HasVirtualAgentType(VirtualAgentType.PreConversation));

                var agent = queue.ExpertList.AllExperts.First(e => e.Uri == test.AgentUri);
                SessionLoggingData.Instance.LogAvailabilityEventsInQueue(new[] { agent.ChangePresence(test.QueueId, PresenceAvailability.Available) });
                queue.UpdateQueueAvailability();
                var listener = (TeamsQueueListener)queue.QueueListener;
                var credentials = listener.GetBotCredentials();
                var conversation = Guid.NewGuid().ToString();
                Activity FromGuest(string text) => new Activity(ActivityTypes.Message) { Id = Guid.NewGuid().ToString(), Timestamp = DateTimeOffset.UtcNow, ChannelId = "ChimeHttp", ServiceUrl = "http://127.0.0.1:9/", From = new ChannelAccount("guest-" + conversation, "Grace Guest"), Recipient = new ChannelAccount("28:" + credentials.MicrosoftAppId, "Help desk"), Conversation = new ConversationAccount(id: conversation), Text = text };
                bool Read(string text) => toGuest.Any(a => a.Recipient?.Id == "guest-" + conversation && JsonConvert.SerializeObject(a).Contains(text));
                async Task<bool> GuestReads(string text)
                {
                    await QueueFlowTests.Until(() => Read(text));
                    return Read(text);
                }

                var first = FromGuest("My printer is broken");
                var chat = BotChatSession.CreateFromIncomingActivity(first, credentials, true, out _);
                chat.AddMessage(first);
                await listener.OnCallReceived(chat);
                Assert.True(await GuestReads("Echo agent here: My printer is broken"));
                var session = queue.SessionList.GetSession(chat.ChatId);
                Assert.Equal(SessionState.VirtualAgentWaiting, session.State);

                BotSessionCache.Instance.TryGet(new ChatID(conversation), out var guestChat);
                guestChat.AddMessage(FromGuest("It shows error 42"));
                Assert.True(await GuestReads("You said: It shows error 42"));
                guestChat.AddMessage(FromGuest("agent"));
                await QueueFlowTests.Until(() => session.State == SessionState.Waiting);
                Assert.Equal(SessionState.Waiting, session.State);
            }
            finally
            {
                File.Delete("Plugins/EchoAgent.cs");
                LiveQueue.Leave(test.QueueId);
                host.Dispose();
                await queue.Stop();
            }
        }
    }
}
