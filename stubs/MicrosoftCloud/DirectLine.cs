// Stand-in for Microsoft's cloud: the Bot Framework Direct Line channel (v3: tokens, conversations, activities with
// watermarks, the streamUrl web socket) for the bots of directory.json's directLineSecrets (secret: bot client id).
// A web-chat guest's activities go to the bot's messaging endpoint, and what the bot sends through the Bot Connector
// comes back to the guest. Plain call of its own: POST /stand-in/directline/bot-messages (write as an outside bot).
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace MicrosoftCloud
{
    public static class DirectLine
    {
        private const string Issuer = "https://directline.botframework.com/";

        public static void Map(WebApplication app, CloudDirectory directory)
        {
            app.UseWebSockets();
            app.Use(async (context, next) =>
            {
                // Direct Line answers browsers of any origin (the web chat page calls it from Chime's own address)
                if (context.Request.Path.StartsWithSegments("/v3/directline"))
                {
                    context.Response.Headers.AccessControlAllowOrigin = "*";
                    context.Response.Headers.AccessControlAllowHeaders = "Authorization, Content-Type";
                    if (HttpMethods.IsOptions(context.Request.Method))
                    {
                        return;
                    }
                }
                await next();
            });
            app.MapPost("/v3/directline/tokens/generate", (HttpRequest request) =>
            {
                var bot = Secret(directory, request);
                if (bot == null)
                {
                    return BotFramework.Error(403, "BadArgument", "Unknown Direct Line secret");
                }

                var conversation = Start(bot, "webchat");
                // Microsoft's Direct Line tokens last 30 minutes and report expires_in 1800, while
                // here they are issued for, and reported as, one hour.
                return Results.Json(new { conversationId = conversation.Id, token = Token(conversation), expires_in = 3600 });
            });
            app.MapPost("/v3/directline/conversations", (HttpRequest request) =>
            {
                var bot = Secret(directory, request);
                var conversation = bot != null ? Start(bot, "directline") : Authorized(directory, request, null);
                return conversation == null ? BotFramework.Error(403, "BadArgument", "Unknown Direct Line secret or token") : Conversation(directory, conversation, 201);
            });
            app.MapGet("/v3/directline/conversations/{id}", (string id, HttpRequest request) =>
                Authorized(directory, request, id) is BotConversation conversation ? Conversation(directory, conversation, 200) : BotFramework.Error(403, "BadArgument", "Not allowed"));
            app.MapGet("/v3/directline/conversations/{id}/activities", (string id, HttpRequest request) =>
            {
                var conversation = Authorized(directory, request, id);
                int.TryParse(request.Query["watermark"], out var watermark);
                var activities = conversation?.Snapshot(watermark);
                // The watermark here is a count of activities the client has been given. A missing
                // or non-numeric watermark parses to 0, and the next watermark is that count plus
                // the activities returned. Direct Line's own watermark is an opaque string that
                // the client only echoes back.
                return conversation == null ? BotFramework.Error(403, "BadArgument", "Not allowed") : Results.Json(ActivitySet(activities, watermark + activities.Count));
            });
            app.MapPost("/v3/directline/conversations/{id}/activities", async (string id, HttpRequest request) =>
            {
                var conversation = Authorized(directory, request, id);
                if (conversation == null)
                {
                    return BotFramework.Error(403, "BadArgument", "Not allowed");
                }

                var activity = await BotFramework.Body(request);
                activity["channelId"] = conversation.ChannelId;
                activity["serviceUrl"] = directory.BaseUrl + "/";
                activity["recipient"] = new JsonObject { ["id"] = "28:" + conversation.Bot.ClientId, ["name"] = conversation.Bot.Name };
                activity["from"] ??= new JsonObject { ["id"] = "dl_" + conversation.Id };
                activity["timestamp"] = DateTime.UtcNow.ToString("o");
                activity["conversation"] = new JsonObject { ["id"] = conversation.Id };
                var activityId = conversation.Add(activity);
                if (conversation.Bot.MessagingEndpoint != null)
                {
                    await BotFramework.PostToBot(conversation.Bot, conversation.Bot.MessagingEndpoint, activity);
                }

                return Results.Json(new { id = activityId });
            });
            app.Map("/v3/directline/conversations/{id}/stream", async (string id, HttpContext context) =>
            {
                var conversation = Authorized(directory, context.Request, id, context.Request.Query["t"]);
                if (conversation == null || !context.WebSockets.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 400;
                    return;
                }

                using var socket = await context.WebSockets.AcceptWebSocketAsync();
                var sending = new SemaphoreSlim(1);
                Action<JsonObject, int> send = async (activity, watermark) =>
                {
                    await sending.WaitAsync();
                    try
                    {
                        var json = ActivitySet(new List<JsonObject> { activity }, watermark).ToJsonString();
                        await socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        sending.Release();
                    }
                };
                conversation.Added += send;
                try
                {
                    var buffer = new byte[1024];
                    while (socket.State == WebSocketState.Open && (await socket.ReceiveAsync(buffer, CancellationToken.None)).MessageType != WebSocketMessageType.Close)
                    {
                    }
                }
                catch (WebSocketException)
                {
                }
                finally
                {
                    conversation.Added -= send;
                }
            });

            app.MapPost("/stand-in/directline/bot-messages", async (HttpRequest request) =>
            {
                var body = await BotFramework.Body(request);
                var bot = BotFramework.Bot(directory, (string)body["bot"]);
                // Only conversations opened with channelId directline match, so the webchat ones
                // from tokens/generate can't be reached through this call. With no conversationId,
                // the last match in the dictionary's enumeration wins.
                var conversation = BotFramework.Conversations.Values.Where(c => c.Bot == bot && c.ChannelId == "directline")
                    .LastOrDefault(c => body["conversationId"] == null || c.Id == (string)body["conversationId"]);
                if (conversation == null)
                {
                    return BotFramework.Error(404, "NotFound", "No Direct Line conversation of that bot");
                }

                body.Remove("bot");
                body.Remove("conversationId");
                body["type"] ??= "message";
                body["from"] = new JsonObject { ["id"] = bot.ClientId, ["name"] = bot.Name };
                return Results.Json(new { conversationId = conversation.Id, id = conversation.Add(body) });
            });
        }

        private static BotConversation Start(AppRegistration bot, string channelId)
        {
            var id = Guid.NewGuid().ToString("N");
            return BotFramework.Conversations.GetOrAdd(id, _ => new BotConversation(id, channelId, bot));
        }

        private static string Token(BotConversation conversation) =>
            Tokens.Issue(Issuer, "directline", new Dictionary<string, object> { ["conv"] = conversation.Id }, TimeSpan.FromHours(1));

        private static string Bearer(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null;
        }

        /// <summary>The bot whose Direct Line secret is the bearer token, or null.</summary>
        private static AppRegistration Secret(CloudDirectory directory, HttpRequest request)
        {
            var secrets = directory.Section<Dictionary<string, string>>("directLineSecrets") ?? new Dictionary<string, string>();
            var bearer = Bearer(request);
            return bearer != null && secrets.TryGetValue(bearer, out var botId) ? BotFramework.Bot(directory, botId) : null;
        }

        /// <summary>The conversation (id, or the token's when null) that the bearer's token or the bot's secret opens, or null.</summary>
        private static BotConversation Authorized(CloudDirectory directory, HttpRequest request, string id, string token = null)
        {
            var claims = Tokens.Validate(token ?? Bearer(request) ?? string.Empty);
            var conversationId = claims?.FindFirst("conv")?.Value;
            if (conversationId == null && token == null)
            {
                var bot = Secret(directory, request);
                return bot != null && id != null && BotFramework.Conversations.TryGetValue(id, out var own) && own.Bot == bot ? own : null;
            }

            return conversationId != null && (id == null || id == conversationId) && BotFramework.Conversations.TryGetValue(conversationId, out var conversation) ? conversation : null;
        }

        private static IResult Conversation(CloudDirectory directory, BotConversation conversation, int status)
        {
            var token = Token(conversation);
            var streamUrl = directory.BaseUrl.Replace("https://", "wss://").Replace("http://", "ws://") + $"/v3/directline/conversations/{conversation.Id}/stream?t={token}";
            return Results.Json(new { conversationId = conversation.Id, token, expires_in = 3600, streamUrl }, statusCode: status);
        }

        private static JsonObject ActivitySet(List<JsonObject> activities, int watermark) =>
            new JsonObject { ["activities"] = new JsonArray(activities.Select(a => (JsonNode)a.DeepClone()).ToArray()), ["watermark"] = watermark.ToString() };
    }
}
