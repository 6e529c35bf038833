/*
 * Runs a LiveQueue and saves an interview through Chime's queue admin routes, then plays a Teams
 * guest against it. The interview is built twice, changing only where one choice leads: validating
 * it with an unknown target is refused, and saving it with the root node's own ID succeeds. The
 * guest's message brings back the card in the same conversation; the test checks the choice set,
 * submits an answer and waits for the session to reach Waiting. The answers are then read from the
 * session's metadata in the database. The queue is stopped in a finally block.
 */
using System.Linq;
using System.Threading.Tasks;
using Chime.Tests.Bots;
using DataLayer.Data;
using Newtonsoft.Json.Linq;
using QueueBot.Interfaces;
using Xunit;
using SessionState = Chime.Enums.SessionState;

namespace Chime.Tests.QueueHost
{
    [Collection("Settings")]
    public class InterviewTests
    {
        /// <summary>
        /// An interview validated (a choice leading nowhere refused) and saved through /Queue/{id}/interview runs
        /// before routing: the Teams guest gets the card with its radio-button choices, answers it, and the answers
        /// are in the session's seeker data as it waits for an agent.
        /// </summary>
        [Fact]
        public async Task AnInterviewSavedThroughTheAdminIsAnsweredByTheGuestBeforeRouting()
        {
            const string guest = "gus.guest@chimelocal.onmicrosoft.com";
            var live = new LiveQueue();
            try
            {
                await live.Start();
                // Only the "Scanning" choice's Argument changes between the two bodies built from
                // this.
                JObject Interview(string goesTo) => new JObject
                {
                    ["Description"] = "Printer help", ["RootNodeId"] = "device", ["TimeoutSeconds"] = 0,
                    ["Nodes"] = new JArray(new JObject
                    {
                        ["ID"] = "device", ["ChoiceStyle"] = 0, ["SubmitLabel"] = "Next",
                        ["CardJson"] = "{\"type\":\"AdaptiveCard\",\"version\":\"1.2\",\"body\":[{\"type\":\"TextBlock\",\"text\":\"Which printer is it?\"},{\"type\":\"Input.Text\",\"id\":\"printer\"}]}",
                        ["Choices"] = new JArray(new JObject { ["Title"] = "Printing", ["Type"] = 6, ["Argument"] = "Printers" }, new JObject { ["Title"] = "Scanning", ["Type"] = 3, ["Argument"] = goesTo })
                    })
                };
                // "nowhere" is no node's ID, so validation fails with a description that names it.
                var refused = JObject.Parse(await (await live.Post($"Queue/{live.Test.QueueId}/interview/validate", Interview("nowhere"))).Content.ReadAsStringAsync());
                Assert.False((bool)refused["success"]);
                Assert.Contains("non-existent dialog \"nowhere\"", (string)refused["description"]);
                // "device" is the only node's own ID, and the same body with that target is
                // accepted and saved.
                Assert.True((bool)JObject.Parse(await (await live.Post($"Queue/{live.Test.QueueId}/interview", Interview("device"))).Content.ReadAsStringAsync())["success"]);

                var sent = await TeamsBotTests.WriteAsTeamsUser(guest, live.Test.QueueId, "My printer is broken " + live.Test.QueueId);
                // Waits for a bot message with the card's text in the guest's conversation, takes
                // the last one, and finds the Input.ChoiceSet anywhere in it by JSONPath.
                var choices = (await TeamsBotTests.BotSent(guest, a => a.Any(m => m.ToString().Contains("Which printer is it?") && (string)m["conversation"]["id"] == (string)sent["conversationId"])))
                    .Last(m => m.ToString().Contains("Which printer is it?")).SelectToken("$..body[?(@.type == 'Input.ChoiceSet')]");
                // The null-conditional makes a missing choice set fail this assertion instead of
                // throwing.
                Assert.Equal("expanded", (string)choices?["style"]);
                // The choice values are "1" and "2" in order; the answer below sends "1", and the
                // saved data is then checked for the first choice's argument.
                Assert.Equal(new[] { "1", "2" }, choices["choices"].Select(c => (string)c["value"]));

                // No text, only a card submit carrying the choice and the value of the card's
                // "printer" input.
                await TeamsBotTests.WriteAsTeamsUser(guest, live.Test.QueueId, null, new { Choice = "1", printer = "HP on the 4th floor" });
                ISession session = null;
                // The session is stored inside the condition, so the last one read is kept for the
                // assertions that follow.
                await QueueFlowTests.Until(() => (session = live.Queue.SessionList.GetSession(new ChatID((string)sent["conversationId"])))?.State == SessionState.Waiting);
                Assert.Equal(SessionState.Waiting, session?.State);
                using (var db = DataExtensions.GetContext())
                {
                    // The session's MetaData column holds the seeker data as JSON.
                    var seekerData = JObject.Parse(db.Sessions.Single(s => s.SessionID == session.SessionID).MetaData);
                    Assert.Equal("HP on the 4th floor", (string)seekerData["printer"]);
                    Assert.Contains("Printers", seekerData.ToString());
                }
            }
            finally
            {
                // Stops the queue even after a failure, so its pipe, record and web address are
                // freed for later tests.
                await live.Stop();
            }
        }
    }
}
