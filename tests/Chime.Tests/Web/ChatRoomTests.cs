/*
 * Starts Chime's OWIN Startup in process and speaks SignalR's long-polling protocol by hand to the
 * chat room hub for two experts of one TestQueue. It checks that a message one expert sends
 * reaches the other's poll and is saved in the database. Each connection must go through
 * negotiate, connect and start in that order before any poll or send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Chime.Tests.DataLayer;
using DataLayer;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json.Linq;
using QueueBot.Core;
using Xunit;

namespace Chime.Tests.Web
{
    /// <summary>
    /// A queue's chat room (ChatRoomHub) over SignalR's long-polling protocol, as the chat room page's client speaks it.
    /// </summary>
    [Collection("Settings")]
    public class ChatRoomTests
    {
        private const string Url = "http://127.0.0.1:18085/Chime/";

        [Fact]
        public async Task AMessageOneExpertSendsReachesTheOtherAndIsStored()
        {
            var queue = new TestQueue();
            // Refreshes the expert pool after the new queue and its experts exist, before any of
            // them enters the hub.
            ExpertPool.Instance.UpdatePool();
            var options = new StartOptions();
            options.Urls.Add(Url);
            using (WebApp.Start<ChimeSH.Startup.Startup>(options))
            using (var client = new HttpClient { BaseAddress = new Uri(Url + "signalr/") })
            {
                async Task<string> Enter(string expertUri)
                {
                    // connectionData is URL-encoded JSON naming the hub. The expert name is the
                    // URI with its first four characters dropped and cut at '@', so "sip:x@y"
                    // gives "x".
                    var query = $"transport=longPolling&clientProtocol=1.5&connectionData=%5B%7B%22name%22%3A%22chatRoomHub%22%7D%5D&queueId={queue.QueueId}&managerRoom=false&expertName={expertUri.Substring(4).Split('@')[0]}";
                    // The token is escaped because it may contain characters such as '+' or '/'
                    // that a query string would alter.
                    query += "&connectionToken=" + Uri.EscapeDataString((string)JObject.Parse(await client.GetStringAsync("negotiate?" + query))["ConnectionToken"]);
                    // The C value of the connect reply is the message cursor, which later polls
                    // continue from as messageId.
                    var cursor = (string)JObject.Parse(await client.GetStringAsync("connect?" + query))["C"];
                    await client.GetStringAsync("start?" + query);
                    return query + "&messageId=" + cursor;
                }

                var manager = await Enter(queue.CreatorUri);
                // The agent's poll is started but not awaited, so it is already waiting when the
                // manager sends.
                var agent = client.GetStringAsync("poll?" + await Enter(queue.AgentUri));
                var invocation = new JObject { ["H"] = "chatRoomHub", ["M"] = "SendMessage", ["A"] = new JArray("Huddle at 3?"), ["I"] = 0 };
                await client.PostAsync("send?" + manager, new FormUrlEncodedContent(new Dictionary<string, string> { { "data", invocation.ToString() } }));

                Assert.Contains("Huddle at 3?", await agent);
            }

            // Read after the server is disposed: exactly one room message since the start of today
            // (UTC date) must exist.
            var stored = Assert.Single(ChatRoomData.Instance.GetChatRoomMessagesSince(queue.QueueId, false, DateTime.UtcNow.Date));
            Assert.Equal(("Huddle at 3?", AdminData.Instance.GetExpertID(queue.CreatorUri)), (stored.Message, stored.ExpertID));
        }
    }
}
