// Stand-in for Microsoft's cloud: its data, read from directory.json (the tenant, app registrations: Chime's Azure AD
// app and the bots, users; other
// parts read their own sections with Section<T>).
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace MicrosoftCloud
{
    public class CloudDirectory
    {
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        /// <summary>The stand-in's own address, e.g. https://127.0.0.1:44300.</summary>
        public string BaseUrl { get; set; }

        public string DataFolder { get; set; }

        public Tenant Tenant { get; set; }

        public List<AppRegistration> Apps { get; set; }

        public List<User> Users { get; set; }

        private JsonObject _document;

        public static CloudDirectory Load(string path, string baseUrl)
        {
            var document = JsonNode.Parse(File.ReadAllText(path)).AsObject();
            var directory = document.Deserialize<CloudDirectory>(Json);
            directory._document = document;
            directory.BaseUrl = baseUrl;
            directory.DataFolder = Path.GetDirectoryName(Path.GetFullPath(path));
            return directory;
        }

        /// <summary>A top-level section of directory.json as T (default when absent).</summary>
        public T Section<T>(string name) => _document[name] == null ? default : _document[name].Deserialize<T>(Json);

        public AppRegistration App(string clientId) => Apps.FirstOrDefault(a => string.Equals(a.ClientId, clientId, StringComparison.OrdinalIgnoreCase));

        public User User(string idOrName) => Users.FirstOrDefault(u => string.Equals(u.Id, idOrName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(u.UserPrincipalName, idOrName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(u.Mail, idOrName, StringComparison.OrdinalIgnoreCase));
    }

    public class Tenant
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }

    public class AppRegistration
    {
        public string Name { get; set; }

        public string ClientId { get; set; }

        public string Secret { get; set; }

        /// <summary>A bot's messaging endpoint (Chime's /bot/api/messages), where its channels post activities.</summary>
        public string MessagingEndpoint { get; set; }
    }

    public class User
    {
        public string Id { get; set; }

        public string UserPrincipalName { get; set; }

        public string DisplayName { get; set; }

        public string GivenName { get; set; }

        public string Surname { get; set; }

        public string Mail { get; set; }

        public string Password { get; set; }

        /// <summary>Teams presence (availability), e.g. Available, Busy, Away, Offline; changed by a call of the stand-in.</summary>
        public string Presence { get; set; }

        /// <summary>The user's Teams locale, e.g. en-US (its region is the client's country).</summary>
        public string Locale { get; set; }

        /// <summary>A photo file beside directory.json, or null.</summary>
        public string Photo { get; set; }

        /// <summary>Any other member of the user in directory.json (job title, department, ...).</summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> More { get; set; }
    }
}
