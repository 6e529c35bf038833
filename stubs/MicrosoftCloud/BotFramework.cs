// Stand-in for Microsoft's cloud: the Bot Framework (its OpenID metadata and signing keys, the Bot Connector that bots
// send to, the Microsoft Teams channel and the bot validation service) for the bots registered in directory.json.
// Plain calls of its own: POST /stand-in/teams/messages (a Teams user writes to a bot), GET /stand-in/bots/conversations (what was said).
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;

namespace MicrosoftCloud
{
    public static class BotFramework
    {
        public const string Issuer = "https://api.botframework.com";

        private static readonly HttpClient Http = new HttpClient();

        /// <summary>Every conversation of every channel, by id, with its activities.</summary>
        public static readonly ConcurrentDictionary<string, BotConversation> Conversations = new ConcurrentDictionary<string, BotConversation>();

        public static void Map(WebApplication app, CloudDirectory directory)
        {
            // Bot Framework serves this document from login.botframework.com, with jwks_uri there;
            // here jwks_uri points at this service, so bots that read it validate Teams tokens
            // against the keys served below.
            app.MapGet("/v1/.well-known/openidconfiguration", () => Results.Json(new Dictionary<string, object>
            {
                ["issuer"] = Issuer,
                ["authorization_endpoint"] = "https://invalid.botframework.com",
                ["jwks_uri"] = directory.BaseUrl + "/v1/.well-known/keys",
                ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
                ["token_endpoint_auth_methods_supported"] = new[] { "private_key_jwt" },
            }));
            app.MapGet("/v1/.well-known/keys", () => Results.Json(Tokens.KeySet(new Dictionary<string, object> { ["endorsements"] = new[] { "msteams", "webchat", "directline" } })));

            app.MapPost("/v3/conversations", async (HttpRequest request) => Tokens.FromRequest(request) == null ? Unauthorized() : CreateConversation(directory, await Body(request)));
            app.MapPost("/v3/conversations/{id}/activities", async (string id, HttpRequest request) =>
                Tokens.FromRequest(request) == null ? Unauthorized()
                : !Conversations.TryGetValue(id, out var conversation) ? Error(404, "ConversationNotFound", "Conversation not found")
                : Results.Json(new { id = conversation.Add(await Body(request)) }));
            app.MapGet("/v3/conversations/{id}/members", (string id, HttpRequest request) =>
                Tokens.FromRequest(request) == null ? Unauthorized() : Results.Json(Members(id).Select(u => Member(directory, u))));
            app.MapGet("/v3/conversations/{id}/members/{memberId}", (string id, string memberId, HttpRequest request) =>
            {
                var user = Members(id).FirstOrDefault(u => "29:" + u.Id == memberId || directory.User(memberId) == u);
                return Tokens.FromRequest(request) == null ? Unauthorized() : user == null ? Error(404, "MemberNotFound", "The member was not found") : Results.Json(Member(directory, user));
            });

            app.MapPost("/stand-in/teams/messages", async (HttpRequest request) => await FromTeamsUser(directory, await Body(request)));
            app.MapGet("/stand-in/bots/conversations", (HttpRequest request) => Results.Json(Conversations.Values
                .Where(c => c.Matches(directory, request.Query["bot"], request.Query["user"]))
                .Select(c => new { id = c.Id, channelId = c.ChannelId, activities = c.Snapshot() })));

            app.MapPost("/api/ValidateBot", async (HttpRequest request) =>
            {
                if (request.Headers["x-functions-key"] != directory.Section<string>("botValidationKey"))
                {
                    return Results.Text("Invalid key", statusCode: 401);
                }

                var body = await Body(request);
                var endpoint = (string)(body["messagesUrl"] ?? body["botEndpoint"]);
                return directory.Apps.Any(a => a.MessagingEndpoint != null && string.Equals(a.MessagingEndpoint.TrimEnd('/'), endpoint?.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                    ? Results.Ok()
                    : Results.Text($"No bot is registered with the messaging endpoint {endpoint}", statusCode: 404);
            });
            DirectLine.Map(app, directory);
        }

        public static async Task<JsonObject> Body(HttpRequest request) => (JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) ?? new JsonObject()).AsObject();

        public static IResult Unauthorized() => Error(401, "Unauthorized", "A Bot Framework token issued by this service is required");

        public static IResult Error(int status, string code, string message) => Results.Json(new { error = new { code, message } }, statusCode: status);

        public static AppRegistration Bot(CloudDirectory directory, string idOrName)
        {
            idOrName = idOrName?.Replace("28:", string.Empty);
            return directory.Apps.FirstOrDefault(a => string.Equals(a.ClientId, idOrName, StringComparison.OrdinalIgnoreCase) || string.Equals(a.Name, idOrName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A conversation's members; a team channel's conversation (a channel, or a post in it) has the members of the team owning the channel.</summary>
        private static List<User> Members(string conversationId) =>
            Conversations.TryGetValue(conversationId, out var conversation) && conversation.Members.Count > 0 ? conversation.Members : Graph.ChannelMembers(conversationId.Split(';')[0]);

        /// <summary>
        /// Real Teams member ids after the 29: prefix are opaque and differ from the Azure AD
        /// object id; here both hold the directory user's id.
        /// </summary>
        private static object Member(CloudDirectory directory, User user) => new
        {
            id = "29:" + user.Id,
            name = user.DisplayName,
            aadObjectId = user.Id,
            givenName = user.GivenName,
            surname = user.Surname,
            email = user.Mail,
            userPrincipalName = user.UserPrincipalName,
            tenantId = directory.Tenant.Id,
            userRole = "user",
        };

        /// <summary>The 1:1 chat of a Teams user and a bot, started when first needed.</summary>
        private static BotConversation PersonalChat(AppRegistration bot, User user) =>
            Conversations.Values.FirstOrDefault(c => c.ChannelId == "msteams" && !c.IsGroup && c.Bot == bot && c.Members.Contains(user))
            ?? Conversations.GetOrAdd("a:" + Guid.NewGuid().ToString("N"), id => new BotConversation(id, "msteams", bot) { Members = { user } });

        private static IResult CreateConversation(CloudDirectory directory, JsonObject parameters)
        {
            var bot = Bot(directory, (string)parameters["bot"]?["id"]);
            var channel = (string)parameters["channelData"]?["channel"]?["id"];
            var member = (parameters["members"] as JsonArray)?.Select(m => directory.User(((string)m?["id"])?.Replace("29:", string.Empty))).FirstOrDefault();
            if (bot == null || (channel == null && member == null))
            {
                return Error(400, "BadArgument", "Unknown bot or member");
            }

            var conversation = channel != null
                ? Conversations.GetOrAdd(channel + ";messageid=" + DateTime.UtcNow.Ticks, id => new BotConversation(id, "msteams", bot) { IsGroup = true })
                : PersonalChat(bot, member);
            var activity = parameters["activity"] as JsonObject;
            var activityId = activity == null ? null : conversation.Add(activity.DeepClone().AsObject());
            return Results.Json(new { id = conversation.Id, activityId, serviceUrl = directory.BaseUrl + "/" });
        }

        /// <summary>
        /// A Teams user (directory.json) writes to a bot, or presses a card's button (value), in their chat with the bot or
        /// in a channel post of the bot (conversation): the activity is signed as
        /// Bot Framework signs it and posted to the bot's messaging endpoint (or the endpoint given).
        /// </summary>
        private static async Task<IResult> FromTeamsUser(CloudDirectory directory, JsonObject body)
        {
            var user = directory.User((string)body["from"]);
            var bot = Bot(directory, (string)body["bot"]);
            var endpoint = (string)body["endpoint"] ?? bot?.MessagingEndpoint;
            if (user == null || bot == null || endpoint == null)
            {
                return Error(404, "NotFound", "Unknown user, or bot without a messaging endpoint");
            }

            var conversation = body["conversation"] != null && Conversations.TryGetValue((string)body["conversation"], out var post) ? post : PersonalChat(bot, user);
            var now = DateTimeOffset.Now;
            var activity = new JsonObject
            {
                ["type"] = (string)body["type"] ?? "message",
                ["timestamp"] = now.UtcDateTime.ToString("o"),
                ["localTimestamp"] = now.ToString("o"),
                ["serviceUrl"] = directory.BaseUrl + "/",
                ["channelId"] = "msteams",
                ["from"] = new JsonObject { ["id"] = "29:" + user.Id, ["name"] = user.DisplayName, ["aadObjectId"] = user.Id },
                ["conversation"] = new JsonObject { ["id"] = conversation.Id, ["conversationType"] = conversation.IsGroup ? "channel" : "personal", ["isGroup"] = conversation.IsGroup, ["tenantId"] = directory.Tenant.Id },
                ["recipient"] = new JsonObject { ["id"] = "28:" + bot.ClientId, ["name"] = bot.Name },
                ["text"] = (string)body["text"],
                ["value"] = body["value"]?.DeepClone(),
                ["locale"] = user.Locale,
                ["entities"] = new JsonArray(new JsonObject { ["type"] = "clientInfo", ["locale"] = user.Locale, ["country"] = user.Locale?.Split('-').ElementAtOrDefault(1) }),
                ["channelData"] = new JsonObject { ["tenant"] = new JsonObject { ["id"] = directory.Tenant.Id } },
            };
            var activityId = conversation.Add(activity);
            var status = await PostToBot(bot, endpoint, activity);
            return Results.Json(new { conversationId = conversation.Id, activityId, status });
        }

        /// <summary>Posts an activity to a bot's endpoint with the channel's signed token; answers the bot's status code.</summary>
        public static async Task<int> PostToBot(AppRegistration bot, string endpoint, JsonObject activity)
        {
            var token = Tokens.Issue(Issuer, bot.ClientId, new Dictionary<string, object> { ["serviceurl"] = (string)activity["serviceUrl"] }, TimeSpan.FromHours(1));
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = new StringContent(activity.ToJsonString(), Encoding.UTF8, "application/json") };
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            try
            {
                using var response = await Http.SendAsync(request);
                return (int)response.StatusCode;
            }
            catch (HttpRequestException)
            {
                return 502;
            }
        }
    }

    /// <summary>A conversation of a bot on a channel (Teams chat or channel post, Direct Line) and its activities.</summary>
    public class BotConversation
    {
        private readonly List<JsonObject> _activities = new List<JsonObject>();

        public BotConversation(string id, string channelId, AppRegistration bot)
        {
            Id = id;
            ChannelId = channelId;
            Bot = bot;
        }

        public string Id { get; }

        public string ChannelId { get; }

        public AppRegistration Bot { get; }

        public bool IsGroup { get; set; }

        public List<User> Members { get; } = new List<User>();

        /// <summary>Raised with each activity added and the watermark after it.</summary>
        public event Action<JsonObject, int> Added;

        /// <summary>Keeps an activity (its id and timestamp given when missing) and answers its id.</summary>
        public string Add(JsonObject activity)
        {
            int watermark;
            lock (_activities)
            {
                activity["id"] ??= Id + "|" + _activities.Count.ToString("D7");
                activity["timestamp"] ??= DateTime.UtcNow.ToString("o");
                activity["conversation"] ??= new JsonObject { ["id"] = Id };
                _activities.Add(activity);
                watermark = _activities.Count;
            }

            Added?.Invoke(activity, watermark);
            return (string)activity["id"];
        }

        /// <summary>Whether the bot (id or name) and the user (id or name) are those given, when given.</summary>
        public bool Matches(CloudDirectory directory, string bot, string user) =>
            (string.IsNullOrEmpty(bot) || Bot == BotFramework.Bot(directory, bot)) && (string.IsNullOrEmpty(user) || Members.Contains(directory.User(user)));

        public List<JsonObject> Snapshot(int from = 0)
        {
            lock (_activities)
            {
                return _activities.Skip(from).ToList();
            }
        }
    }
}
