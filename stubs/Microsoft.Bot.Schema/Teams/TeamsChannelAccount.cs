// Stand-in for the Microsoft.Bot.Schema package (not served here): only the members Chime calls.
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Bot.Schema.Teams
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class TeamsChannelAccount : ChannelAccount
    {
        public TeamsChannelAccount()
        {
        }

        public TeamsChannelAccount(string id, string name, string givenName, string surname, string email, string userPrincipalName)
            : base(id, name)
        {
            GivenName = givenName;
            Surname = surname;
            Email = email;
            UserPrincipalName = userPrincipalName;
        }

        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string Email { get; set; }
        public string UserPrincipalName { get; set; }
    }
}
