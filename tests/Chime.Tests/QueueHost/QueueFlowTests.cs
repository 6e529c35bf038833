using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Chime.Enums;
using Chime.IPC;
using Chime.IPC.Commands;
using Chime.Tests.DataLayer;
using Chime.Utils;
using ChimeSH;
using DataLayer;
using LyncOnlineQueue;
using Microsoft.Bot.Schema;
using QueueBot.Core;
using QueueBot.Interfaces;
using QueueBot.Teams;
using Xunit;
using SessionState = Chime.Enums.SessionState;

namespace Chime.Tests.QueueHost
{
    [Collection("Settings")]
    public class QueueFlowTests
    {
        /// <summary>Waits up to 10 s for the condition.</summary>
        internal static async Task Until(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
            {
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Chime.exe's end of a queue's pipe (IpcPipes) and the queue host's (ClientPipeQueue): a command, small or large,
        /// reaches the queue host without waiting for the next one, and a pick of a session the queue doesn't have is
        /// answered at once.
        /// </summary>
        [Fact]
        public async Task CommandsCrossTheQueuePipeAtOnce()
        {
            var test = new TestQueue(withBot: true);
            var queue = QueueFactory.Create(test.QueueId);
            var started = IpcPipes.Instance.StartPipe(test.QueueId);
            using (var host = new ClientPipeQueue("Chime.Queue-" + test.QueueId))
            {
                await host.Connect();
                await started;
                IpcSender.SendMessage = host.EnqueueMessage;
                var commands = new BlockingCollection<IpcCommand>();
                _ = Task.Run(() => { for (IpcCommand c; (c = host.ReadCommandFromPipe()) != null;) commands.Add(c); });
                try
                {
                    foreach (var text in new[] { "Please restart it", new string('x', 8000) })
                    {
                        IpcPipes.Instance.SendCustomStandardReply(test.QueueId, "a session", text, 0);
                        Assert.True(commands.TryTake(out var command, 5000));
                        Assert.Equal(text, ((SendCustomStandardReplyCommand)command).Text);
                    }

                    var pick = Task.Run(() => IpcPipes.Instance.PickSession(test.QueueId, "no such session", test.AgentId));
                    Assert.True(commands.TryTake(out var pickCommand, 5000));
                    await queue.Router.PickChat(((PickChatCommand)pickCommand).Convert());
                    Assert.True(pick.Wait(5000));
                    Assert.Equal(PickChatResultCode.NotAlive, pick.Result.Result);
                }
                finally
                {
                    IpcPipes.Instance.StopPipe(test.QueueId);
                    IpcSender.SendMessage = m => { };
                }
            }
        }

        [Fact]
        public async Task AQueueWhoseLicenceCannotBeVerifiedDoesNotStart()
        {
            var test = new TestQueue(withBot: true);
            IpcSender.SendMessage = m => { };
            var queue = QueueFactory.Create(test.QueueId);

            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => queue.Start());

            Assert.Contains("License", refused.Message, StringComparison.OrdinalIgnoreCase);
            Assert.False(queue.QueueListener.Running);
        }

        /// <summary>
        /// A guest's chat through the queue host: the question waits, the agent picks it, messages are relayed both
        /// ways, the agent ends it and the session is logged as completed. The queue's licence cannot be verified
        /// here, so the test hands the started queue a licence object after that check.
        /// </summary>
        [Fact]
        public async Task AGuestIsConnectedToTheAgentWhoPicksTheChat()
        {
            var test = new TestQueue(withBot: true);
            IpcSender.SendMessage = m => { };
            var toAgent = new System.Collections.Concurrent.ConcurrentQueue<Activity>();
            ConversationSink.Instance.ActivityEnqueued += (s, a) => toAgent.Enqueue(a);
            ExpertPool.Instance.UpdatePool();
            var queue = QueueFactory.Create(test.QueueId);
            Assert.False(queue.IsLicensed);
            queue.GetType().GetField("_licenseKey", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(queue, new LicenseKey { NumberExpertsProvisioned = 5, ExpirationDate = DateTime.UtcNow.AddDays(30) });
            await queue.Start();
            try
            {
                var agent = queue.ExpertList.AllExperts.First(e => e.Uri == test.AgentUri);
                SessionLoggingData.Instance.LogAvailabilityEventsInQueue(new[] { agent.ChangePresence(test.QueueId, PresenceAvailability.Available) });
                queue.UpdateQueueAvailability();

                var listener = (TeamsQueueListener)queue.QueueListener;
                var credentials = listener.GetBotCredentials();
                var bot = new ChannelAccount("28:" + credentials.MicrosoftAppId, "Help desk");
                var conversation = Guid.NewGuid().ToString();
                Activity FromGuest(string text) => new Activity(ActivityTypes.Message) { Id = Guid.NewGuid().ToString(), Timestamp = DateTimeOffset.UtcNow, ChannelId = "ChimeHttp", ServiceUrl = "http://127.0.0.1:9/", From = new ChannelAccount("guest-" + conversation, "Grace Guest"), Recipient = bot, Conversation = new ConversationAccount(id: conversation), Text = text };
                var first = FromGuest("My printer is broken");
                var chat = BotChatSession.CreateFromIncomingActivity(first, credentials, true, out _);
                chat.AddMessage(first);
                await listener.OnCallReceived(chat);
                ISession session = null;
                await Until(() => (session = queue.SessionList.GetSession(chat.ChatId))?.State == SessionState.Waiting);
                Assert.Equal(SessionState.Waiting, session?.State);

                await queue.Router.PickChat(new PickChatArguments { SessionGuid = session.SessionGuid, ExpertId = agent.ID, OperationID = Guid.NewGuid(), IsWeb = true });
                await Until(() => session.State == SessionState.Connected);
                Assert.Equal(test.AgentUri, session.Expert?.Uri);

                BotSessionCache.Instance.TryGet(new ChatID(conversation), out var guestChat);
                guestChat.AddMessage(FromGuest("It shows error 42"));
                await Until(() => toAgent.Any(a => a.Text == "It shows error 42"));
                ((TeamsInboundConnection)session.InboundConnection).TryGetAgentSession((SipUri)agent.Uri, out var agentChat);
                var agentBase = agentChat.FirstActivity();
                Activity FromAgent(string text) => new Activity(ActivityTypes.Message) { Id = Guid.NewGuid().ToString(), Timestamp = DateTimeOffset.UtcNow, ChannelId = "ChimeHttp", ServiceUrl = agentBase.ServiceUrl, From = agentBase.Recipient, Recipient = agentBase.From, Conversation = agentBase.Conversation, Text = text };
                BotSessionCache.Instance.TryGet(new ChatID(agentBase.Conversation.Id), out var trackedAgent);
                trackedAgent.AddMessage(FromAgent("Please restart it"));
                await Until(() => toAgent.Any(a => a.Text == "Please restart it" && a.Recipient?.Id == "guest-" + conversation));
                trackedAgent.AddMessage(FromAgent("/end"));
                await Until(() => session.State == SessionState.Left);

                var details = DashboardData.Instance.GetSessionDetails(session.SessionID);
                Assert.Equal(SessionState.Completed, details.SessionState);
                Assert.Contains(details.ChatMessages, m => m.Message == "It shows error 42" && m.SentBySeeker);
                Assert.Contains(details.ChatMessages, m => m.Message == "Please restart it" && !m.SentBySeeker);
            }
            finally
            {
                await queue.Stop();
            }
        }
    }
}
