using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Chime.Enums;
using Chime.IPC;
using Chime.IPC.Commands;
using Chime.Tests.DataLayer;
using ChimeSH;
using DataLayer;
using LyncOnlineQueue;
using QueueBot.Core;
using QueueBot.Interfaces;
using Xunit;

namespace Chime.Tests.QueueHost
{
    /// <summary>
    /// Tests in this collection never run in parallel with each other. These tests replace shared
    /// static state such as IpcSender.SendMessage and the stored settings.
    /// </summary>
    [Collection("Settings")]
    public class QueueFlowTests
    {
        /// <summary>Waits up to 10 s for the condition.</summary>
        internal static async Task Until(Func<bool> condition)
        {
            // 100 tries 100 ms apart give about 10 s. It returns without failing if the condition
            // never holds, so every caller asserts afterwards.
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
                // Whatever the queue code sends goes onto the host's end of the pipe, so Chime's
                // end receives the pick's answer.
                IpcSender.SendMessage = host.EnqueueMessage;
                var commands = new BlockingCollection<IpcCommand>();
                // A separate reader keeps commands flowing while the test sends. The loop ends
                // when ReadCommandFromPipe returns null.
                _ = Task.Run(() => { for (IpcCommand c; (c = host.ReadCommandFromPipe()) != null;) commands.Add(c); });
                try
                {
                    // An 8000-character text checks that a large command also arrives without a
                    // following one to push it through.
                    foreach (var text in new[] { "Please restart it", new string('x', 8000) })
                    {
                        IpcPipes.Instance.SendCustomStandardReply(test.QueueId, "a session", text, 0);
                        Assert.True(commands.TryTake(out var command, 5000));
                        Assert.Equal(text, ((SendCustomStandardReplyCommand)command).Text);
                    }

                    // PickSession waits for its answer, so it runs on another task while the test
                    // hands the command to the router.
                    var pick = Task.Run(() => IpcPipes.Instance.PickSession(test.QueueId, "no such session", test.AgentId));
                    Assert.True(commands.TryTake(out var pickCommand, 5000));
                    await queue.Router.PickChat(((PickChatCommand)pickCommand).Convert());
                    Assert.True(pick.Wait(5000));
                    Assert.Equal(PickChatResultCode.NotAlive, pick.Result.Result);
                }
                finally
                {
                    IpcPipes.Instance.StopPipe(test.QueueId);
                    // This is set back to a no-op so later tests don't send into this disposed
                    // pipe.
                    IpcSender.SendMessage = m => { };
                }
            }
        }

        [Fact]
        public async Task AQueueWhoseLicenceCannotBeVerifiedDoesNotStart()
        {
            var test = new TestQueue(withBot: true);
            // No pipe is set up here, so whatever the queue sends is dropped.
            IpcSender.SendMessage = m => { };
            var queue = QueueFactory.Create(test.QueueId);

            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => queue.Start());

            Assert.Contains("License", refused.Message, StringComparison.OrdinalIgnoreCase);
            Assert.False(queue.QueueListener.Running);
        }

        /// <summary>
        /// The queue host's expert list follows an agent's disabling and enabling in the queue when Chime asks it to
        /// update (IpcPipes' UpdateExpertList): the agent enabled again is no longer disabled.
        /// </summary>
        [Fact]
        public async Task AnAgentEnabledAgainIsNoLongerDisabledWhenTheExpertListUpdates()
        {
            var test = new TestQueue(withBot: true);
            IpcSender.SendMessage = m => { };
            ExpertPool.Instance.UpdatePool();
            var queue = await LiveQueue.Licensed(test.QueueId);
            try
            {
                ExpertData.Instance.DisableExpert(test.AgentId, test.QueueId);
                queue.UpdateExpertList();
                Assert.True(queue.ExpertList.IsDisabled(test.AgentUri));

                ExpertData.Instance.EnableExpert(test.AgentId, test.QueueId);
                queue.UpdateExpertList();
                Assert.False(queue.ExpertList.IsDisabled(test.AgentUri));
            }
            finally
            {
                await queue.Stop();
            }
        }
    }
}
