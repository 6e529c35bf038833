// Stand-in for Microsoft Graph (v1.0 and beta), which can't be reached here: the calls Chime makes, answered from
// directory.json (users with their photo file and presence, groups with their members, teams with their channels);
// what Chime posts (team members, the Teams app catalog, apps installed in teams, online meetings) is kept in memory.
// Every Graph call needs a bearer token this stand-in issued for Graph (401 otherwise). Its own call acts as a Teams user:
// POST /stand-in/presence/{user} {"availability": "Busy"} sets that user's presence (user: id, upn or mail).
using System.IO.Compression;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MicrosoftCloud
{
    public static class Graph
    {
        private static readonly string[] Availabilities = { "Available", "AvailableIdle", "Away", "BeRightBack", "Busy", "BusyIdle", "DoNotDisturb", "Offline", "PresenceUnknown" };

        // One term of a $filter: startswith(p, 'v') or p eq 'v', followed by or/and or the end
        private static readonly Regex FilterTerm = new Regex(@"\G\s*(?:startswith\(\s*(\w+)\s*,\s*'((?:[^']|'')*)'\s*\)|(\w+)\s+eq\s+'((?:[^']|'')*)')\s*(?:\b(or|and)\b|$)", RegexOptions.IgnoreCase);

        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1);
        private static readonly List<JsonObject> CatalogApps = new List<JsonObject>();
        private static readonly Dictionary<string, List<JsonObject>> InstalledApps = new Dictionary<string, List<JsonObject>>();
        private static readonly Dictionary<string, JsonObject> Meetings = new Dictionary<string, JsonObject>();
        private static CloudDirectory _directory;
        private static List<GraphGroup> _groups;
        private static List<GraphTeam> _teams;

        public static void Map(WebApplication app, CloudDirectory directory)
        {
            _directory = directory;
            _groups = directory.Section<List<GraphGroup>>("groups") ?? new List<GraphGroup>();
            _teams = directory.Section<List<GraphTeam>>("teams") ?? new List<GraphTeam>();

            app.MapPost("/stand-in/presence/{user}", SetPresence);
            foreach (var version in new[] { "/v1.0", "/beta" })
            {
                var graph = app.MapGroup(version);
                graph.AddEndpointFilter(async (context, next) =>
                {
                    var claims = Tokens.FromRequest(context.HttpContext.Request);
                    if (claims == null || claims.FindFirst("aud")?.Value != "https://graph.microsoft.com")
                    {
                        return Error(401, "InvalidAuthenticationToken", claims == null ? "Access token validation failure." : "Invalid audience.");
                    }

                    // Every v1.0 and beta call here runs one at a time, because the in-memory
                    // catalog, installations, meetings and members are shared. Real Graph serves
                    // calls concurrently.
                    await Gate.WaitAsync();
                    try
                    {
                        return await next(context);
                    }
                    finally
                    {
                        Gate.Release();
                    }
                });
                graph.MapGet("/me", Me);
                graph.MapGet("/users", (HttpRequest request) => List(request, _directory.Users.Select(UserJson)));
                graph.MapGet("/users/{id}/photo/$value", Photo);
                graph.MapPost("/users/{id}/onlineMeetings", CreateMeeting);
                graph.MapGet("/groups", (HttpRequest request) => List(request, _groups.Select(GroupJson)));
                graph.MapGet("/groups/{id}/members", (string id, HttpRequest request) => FindGroup(id, false) is GraphGroup group
                    ? List(request, group.Members.Select(MemberJson).Where(m => m != null))
                    : GroupNotFound(id));
                graph.MapPost("/groups/{id}/members/$ref", AddGroupMember);
                graph.MapGet("/teams/{id}/channels", (string id, HttpRequest request) => FindTeam(id) is GraphTeam team
                    ? List(request, team.Channels.Select(ChannelJson))
                    : TeamNotFound(id));
                graph.MapGet("/teams/{id}/primaryChannel", (string id) => FindTeam(id) is GraphTeam team
                    ? Results.Json(ChannelJson(team.Channels.FirstOrDefault(c => c.Id == team.PrimaryChannel) ?? team.Channels.First()))
                    : TeamNotFound(id));
                graph.MapPost("/teams/{id}/members", AddTeamMember);
                graph.MapGet("/teams/{id}/installedApps", (string id, HttpRequest request) => FindTeam(id) == null
                    ? TeamNotFound(id)
                    : List(request, Installations(id).Select(i => Expanded(request, InstallationJson(i), "teamsApp", "teamsAppDefinition"))));
                graph.MapPost("/teams/{id}/installedApps", InstallApp);
                graph.MapPost("/teams/{id}/installedApps/{installationId}/upgrade", UpgradeApp);
                graph.MapPost("/communications/getPresencesByUserId", Presences);
                graph.MapGet("/appCatalogs/teamsApps", (HttpRequest request) => List(request, CatalogApps.Select(a => Expanded(request, a, "appDefinitions"))));
                graph.MapPost("/appCatalogs/teamsApps", UploadApp);
                graph.MapPut("/appCatalogs/teamsApps/{id}", UpdateApp);
            }
        }

        private static IResult SetPresence(string user, JsonObject body)
        {
            var found = _directory.User(user);
            var availability = (string)body["availability"];
            if (found == null)
            {
                return Error(404, "NotFound", $"No user {user}");
            }

            if (!Availabilities.Contains(availability))
            {
                return Error(400, "BadRequest", "availability must be one of " + string.Join(", ", Availabilities));
            }

            found.Presence = availability;
            return Results.Json(PresenceJson(found));
        }

        private static IResult Me(HttpRequest request)
        {
            var claims = Tokens.FromRequest(request);
            var name = new[] { "oid", "upn", "preferred_username", "unique_name" }.Select(type => claims.FindFirst(type)?.Value).FirstOrDefault(v => v != null);
            var user = name == null ? null : _directory.User(name);
            return user == null
                ? Error(400, "BadRequest", "/me request is only valid with delegated authentication flow.")
                : Results.Json(UserJson(user));
        }

        private static IResult Photo(string id)
        {
            var user = _directory.User(id);
            if (user == null)
            {
                return Error(404, "Request_ResourceNotFound", $"Resource '{id}' does not exist or one of its queried reference-property objects are not present.");
            }

            var path = user.Photo == null ? null : Path.Combine(_directory.DataFolder, user.Photo);
            return path == null || !File.Exists(path)
                ? Error(404, "ImageNotFound", "The photo wasn't found.")
                : Results.File(path, path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg");
        }

        private static IResult CreateMeeting(string id, JsonObject body)
        {
            var user = _directory.User(id);
            if (user == null)
            {
                return Error(404, "NotFound", $"User {id} was not found.");
            }

            var meetingId = Guid.NewGuid().ToString("N");
            var meeting = (JsonObject)body.DeepClone();
            meeting["id"] = meetingId;
            meeting["creationDateTime"] = DateTime.UtcNow.ToString("o");
            // The join link points at this service's own base address rather than a Teams meeting
            // address.
            meeting["joinWebUrl"] = $"{_directory.BaseUrl}/l/meetup-join/{meetingId}";
            meeting["participants"] = new JsonObject
            {
                ["organizer"] = new JsonObject { ["upn"] = user.UserPrincipalName, ["identity"] = new JsonObject { ["user"] = new JsonObject { ["id"] = user.Id, ["displayName"] = user.DisplayName } } },
            };
            Meetings[meetingId] = meeting;
            return Results.Json(meeting, statusCode: 201);
        }

        private static IResult AddGroupMember(string id, JsonObject body)
        {
            var group = FindGroup(id, false);
            // Whatever follows the last slash of @odata.id is taken as the member. It may
            // therefore also be a user's upn or mail, or a group's display name, none of which
            // Graph's directoryObjects reference accepts in place of an object id.
            var memberId = ((string)body["@odata.id"] ?? "").Split('/').Last();
            if (group == null)
            {
                return GroupNotFound(id);
            }

            if (MemberJson(memberId) == null)
            {
                return Error(404, "Request_ResourceNotFound", $"Resource '{memberId}' does not exist or one of its queried reference-property objects are not present.");
            }

            if (group.Members.Any(m => (string)MemberJson(m)?["id"] == memberId))
            {
                return Error(400, "Request_BadRequest", "One or more added object references already exist for the following modified properties: 'members'.");
            }

            group.Members.Add(memberId);
            return Results.NoContent();
        }

        private static IResult AddTeamMember(string id, JsonObject body)
        {
            var team = FindTeam(id);
            var bind = Regex.Match((string)body["user@odata.bind"] ?? "", @"users(?:\('([^']+)'\)|/([^/?]+))");
            var user = bind.Success ? _directory.User(bind.Groups[1].Success ? bind.Groups[1].Value : bind.Groups[2].Value) : null;
            if (team == null)
            {
                return TeamNotFound(id);
            }

            if (user == null)
            {
                return Error(404, "NotFound", "The user in user@odata.bind was not found.");
            }

            var group = FindGroup(id, false);
            if (!group.Members.Any(m => _directory.User(m) == user))
            {
                group.Members.Add(user.Id);
            }

            return Results.Json(new JsonObject
            {
                ["@odata.type"] = "#microsoft.graph.aadUserConversationMember",
                ["id"] = $"{team.Id}:{user.Id}",
                ["roles"] = body["roles"]?.DeepClone() ?? new JsonArray(),
                ["displayName"] = user.DisplayName,
                ["userId"] = user.Id,
                ["email"] = user.Mail,
            }, statusCode: 201);
        }

        private static IResult Presences(JsonObject body)
        {
            var users = (body["ids"] as JsonArray ?? new JsonArray()).Select(id => _directory.User((string)id)).Where(u => u != null);
            return Results.Json(new JsonObject { ["value"] = new JsonArray(users.Select(u => (JsonNode)PresenceJson(u)).ToArray()) });
        }

        private static async Task<IResult> UploadApp(HttpRequest request)
        {
            var manifest = await Manifest(request);
            if (manifest == null)
            {
                return Error(400, "BadRequest", "The app package is not a zip file with a valid manifest.json.");
            }

            if (CatalogApps.Any(a => (string)a["externalId"] == (string)manifest["id"]))
            {
                return Error(409, "Conflict", $"An app with the external id {manifest["id"]} is already in the app catalog.");
            }

            var id = Guid.NewGuid().ToString();
            var app = new JsonObject
            {
                ["id"] = id,
                ["externalId"] = (string)manifest["id"],
                ["displayName"] = (string)manifest["name"]["short"],
                ["distributionMethod"] = "organization",
                ["appDefinitions"] = new JsonArray(Definition(id, manifest)),
            };
            CatalogApps.Add(app);
            return Results.Json(Expanded(request, app, "appDefinitions"), statusCode: 201);
        }

        private static async Task<IResult> UpdateApp(string id, HttpRequest request)
        {
            var app = CatalogApps.FirstOrDefault(a => (string)a["id"] == id);
            var manifest = await Manifest(request);
            if (app == null)
            {
                return Error(404, "NotFound", $"No app {id} in the app catalog.");
            }

            if (manifest == null || (string)manifest["id"] != (string)app["externalId"])
            {
                return Error(400, "BadRequest", "The app package is not a zip file with a manifest.json of this app.");
            }

            app["displayName"] = (string)manifest["name"]["short"];
            app["appDefinitions"].AsArray().Add(Definition(id, manifest));
            return Results.NoContent();
        }

        private static IResult InstallApp(string id, JsonObject body)
        {
            var appId = Regex.Match((string)body["teamsApp@odata.bind"] ?? "", @"teamsApps(?:\('([^']+)'\)|/([^/?]+))");
            var app = CatalogApps.FirstOrDefault(a => appId.Success && (string)a["id"] == (appId.Groups[1].Success ? appId.Groups[1].Value : appId.Groups[2].Value));
            if (FindTeam(id) == null)
            {
                return TeamNotFound(id);
            }

            if (app == null)
            {
                return Error(404, "NotFound", "The app in teamsApp@odata.bind is not in the app catalog.");
            }

            if (Installations(id).Any(i => (string)i["teamsAppId"] == (string)app["id"]))
            {
                return Error(409, "Conflict", $"The app {app["displayName"]} is already installed in the team.");
            }

            Installations(id).Add(new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString("N"),
                ["teamsAppId"] = (string)app["id"],
                ["teamsAppDefinitionId"] = (string)app["appDefinitions"].AsArray().Last()["id"],
            });
            return Results.StatusCode(201);
        }

        private static IResult UpgradeApp(string id, string installationId)
        {
            var installation = Installations(id).FirstOrDefault(i => (string)i["id"] == installationId);
            if (installation == null)
            {
                return Error(404, "NotFound", $"No app installation {installationId} in team {id}.");
            }

            var app = CatalogApps.First(a => (string)a["id"] == (string)installation["teamsAppId"]);
            installation["teamsAppDefinitionId"] = (string)app["appDefinitions"].AsArray().Last()["id"];
            return Results.NoContent();
        }

        /// <summary>The items passing $filter, the page $top/$skiptoken of them, and the next page's link.</summary>
        private static IResult List(HttpRequest request, IEnumerable<JsonObject> items)
        {
            var filter = (string)request.Query["$filter"];
            var predicate = string.IsNullOrWhiteSpace(filter) ? (item => true) : Filter(filter);
            if (predicate == null)
            {
                return Error(400, "Request_UnsupportedQuery", "Unsupported or invalid query filter clause specified: " + filter);
            }

            var all = items.Where(predicate).ToList();
            // $skiptoken here is the plain offset of the next page, so a first page at $top=100
            // links to $skiptoken=100, where Graph's skiptoken is an opaque string. A missing,
            // unparsable or non-positive $top falls back to 100.
            var top = int.TryParse(request.Query["$top"], out var t) && t > 0 ? t : 100;
            int.TryParse(request.Query["$skiptoken"], out var skip);
            var page = new JsonObject { ["value"] = new JsonArray(all.Skip(skip).Take(top).Select(i => i.DeepClone()).ToArray()) };
            if (skip + top < all.Count)
            {
                var query = request.Query.Where(q => q.Key != "$skiptoken").Select(q => KeyValuePair.Create(q.Key, q.Value.ToString()))
                    .Append(KeyValuePair.Create("$skiptoken", (skip + top).ToString()));
                page["@odata.nextLink"] = _directory.BaseUrl + request.Path + QueryString.Create(query);
            }

            return Results.Json(page);
        }

        /// <summary>The $filter forms Chime sends: "p eq 'v'" and "startswith(p, 'v')" joined by or/and (and binding first); null for any other.</summary>
        private static Func<JsonObject, bool> Filter(string filter)
        {
            // Terms are collected into lists that are split at each or, and an item passes when
            // every test in some list passes. So "a eq 'x' or b eq 'y' and c eq 'z'" means a or (b
            // and c). Forms real Graph accepts, such as parentheses, ne, not or unquoted values
            // like true, give null here and so a 400.
            var anyOf = new List<List<Func<JsonObject, bool>>> { new List<Func<JsonObject, bool>>() };
            for (var position = 0; ;)
            {
                var term = FilterTerm.Match(filter, position);
                if (!term.Success)
                {
                    return null;
                }

                var startsWith = term.Groups[1].Success;
                var property = startsWith ? term.Groups[1].Value : term.Groups[3].Value;
                var value = (startsWith ? term.Groups[2].Value : term.Groups[4].Value).Replace("''", "'");
                anyOf.Last().Add(item => Text(item, property) is string text
                    && (startsWith ? text.StartsWith(value, StringComparison.OrdinalIgnoreCase) : text.Equals(value, StringComparison.OrdinalIgnoreCase)));
                if (!term.Groups[5].Success)
                {
                    return item => anyOf.Any(all => all.All(test => test(item)));
                }

                if (term.Groups[5].Value.Equals("or", StringComparison.OrdinalIgnoreCase))
                {
                    anyOf.Add(new List<Func<JsonObject, bool>>());
                }

                position = term.Index + term.Length;
            }
        }

        private static string Text(JsonObject item, string property)
        {
            var value = item.FirstOrDefault(p => p.Key.Equals(property, StringComparison.OrdinalIgnoreCase)).Value as JsonValue;
            // Only string values are compared, so a filter on a number or boolean property matches
            // no item.
            return value != null && value.TryGetValue<string>(out var text) ? text : null;
        }

        /// <summary>A copy of the item without the navigation properties $expand does not name.</summary>
        private static JsonObject Expanded(HttpRequest request, JsonObject item, params string[] navigations)
        {
            var expand = ((string)request.Query["$expand"] ?? "").Split(',', StringSplitOptions.TrimEntries);
            var copy = (JsonObject)item.DeepClone();
            // $expand is matched by exact property names. An expand with nested options, such as
            // teamsAppDefinition($expand=bot), therefore doesn't match, and that navigation is
            // dropped, though Graph would expand it.
            foreach (var navigation in navigations.Where(n => !expand.Contains(n, StringComparer.OrdinalIgnoreCase)))
            {
                copy.Remove(navigation);
            }

            return copy;
        }

        private static async Task<JsonNode> Manifest(HttpRequest request)
        {
            var package = new MemoryStream();
            await request.Body.CopyToAsync(package);
            try
            {
                using (var zip = new ZipArchive(package))
                using (var manifest = zip.GetEntry("manifest.json")?.Open())
                {
                    var json = manifest == null ? null : JsonNode.Parse(manifest);
                    // Only the manifest's id and name.short are checked, where Teams validates the
                    // whole manifest against its schema. A manifest without a version leaves the
                    // definition's version null.
                    return json?["id"] == null || json["name"]?["short"] == null ? null : json;
                }
            }
            catch (Exception x) when (x is InvalidDataException || x is System.Text.Json.JsonException)
            {
                return null;
            }
        }

        private static JsonObject Definition(string appId, JsonNode manifest) => new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(),
            ["teamsAppId"] = appId,
            ["displayName"] = (string)manifest["name"]["short"],
            ["version"] = (string)manifest["version"],
            ["publishingState"] = "published",
        };

        private static List<JsonObject> Installations(string teamId)
        {
            if (!InstalledApps.TryGetValue(teamId, out var installations))
            {
                InstalledApps[teamId] = installations = new List<JsonObject>();
            }

            return installations;
        }

        private static JsonObject InstallationJson(JsonObject installation)
        {
            var app = (JsonObject)CatalogApps.First(a => (string)a["id"] == (string)installation["teamsAppId"]).DeepClone();
            var definition = app["appDefinitions"].AsArray().First(d => (string)d["id"] == (string)installation["teamsAppDefinitionId"]);
            app.Remove("appDefinitions");
            return new JsonObject
            {
                ["id"] = (string)installation["id"],
                ["teamsApp"] = app,
                ["teamsAppDefinition"] = definition.DeepClone(),
            };
        }

        private static GraphTeam FindTeam(string id) => _teams.FirstOrDefault(t => t.Id == id);

        /// <summary>The users among the members of the team owning a channel (none for another channel).</summary>
        public static List<User> ChannelMembers(string channelId) => _teams.FirstOrDefault(t => t.Channels.Any(c => c.Id == channelId)) is GraphTeam team
            ? FindGroup(team.Id, false).Members.Select(_directory.User).Where(u => u != null).ToList()
            : new List<User>();

        private static GraphGroup FindGroup(string idOrName, bool byName) => _groups.FirstOrDefault(g => string.Equals(g.Id, idOrName, StringComparison.OrdinalIgnoreCase)
            || (byName && string.Equals(g.DisplayName, idOrName, StringComparison.OrdinalIgnoreCase)));

        /// <summary>A group member as Graph lists it: a user or a group, typed with @odata.type; null for no such one.</summary>
        private static JsonObject MemberJson(string member) => _directory.User(member) is User user
            ? UserJson(user)
            : FindGroup(member, true) is GraphGroup group ? GroupJson(group) : null;

        private static JsonObject UserJson(User user)
        {
            var json = new JsonObject
            {
                ["@odata.type"] = "#microsoft.graph.user",
                ["id"] = user.Id,
                ["displayName"] = user.DisplayName,
                ["givenName"] = user.GivenName,
                ["surname"] = user.Surname,
                ["mail"] = user.Mail,
                ["userPrincipalName"] = user.UserPrincipalName,
            };
            foreach (var more in user.More ?? new Dictionary<string, System.Text.Json.JsonElement>())
            {
                json[more.Key] = JsonNode.Parse(more.Value.GetRawText());
            }

            return json;
        }

        private static JsonObject GroupJson(GraphGroup group) => new JsonObject
        {
            ["@odata.type"] = "#microsoft.graph.group",
            ["id"] = group.Id,
            ["displayName"] = group.DisplayName,
            ["description"] = group.Description,
            ["mail"] = group.Mail,
            ["mailNickname"] = group.MailNickname,
            ["resourceProvisioningOptions"] = FindTeam(group.Id) == null ? new JsonArray() : new JsonArray("Team"),
        };

        private static JsonObject ChannelJson(GraphChannel channel) => new JsonObject
        {
            ["id"] = channel.Id,
            ["displayName"] = channel.DisplayName,
            ["description"] = channel.Description,
            ["membershipType"] = "standard",
        };

        private static JsonObject PresenceJson(User user) => new JsonObject
        {
            ["id"] = user.Id,
            ["availability"] = user.Presence ?? "PresenceUnknown",
        };

        private static IResult GroupNotFound(string id) =>
            Error(404, "Request_ResourceNotFound", $"Resource '{id}' does not exist or one of its queried reference-property objects are not present.");

        private static IResult TeamNotFound(string id) => Error(404, "NotFound", $"No team found with Group Id {id}");

        private static IResult Error(int status, string code, string message) =>
            Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, statusCode: status);
    }
}
