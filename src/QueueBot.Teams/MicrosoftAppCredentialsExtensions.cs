using Microsoft.Bot.Connector.Authentication;
using Microsoft.Bot.Schema;

namespace QueueBot.Teams
{
    public static class MicrosoftAppCredentialsExtensions
    {
        /// <summary>
        /// Convenience method to construct a <see cref="ChannelAccount" /> object given a
        /// <see cref="MicrosoftAppCredentials" />.  The Microsoft App ID found as the username portion
        /// of the MicrosoftAppCredentials object is the concerned ID, with "28:" prepended to it.
        /// 
        /// The prefix "28" is documented to MsTeams as a presumed prefix for the Bot ID.
        /// </summary>
        /// <remarks>
        /// This extension method enforces no constraints; the calling code is expected to use knowledge
        /// as to where and when to used the returned data.
        /// </remarks>
        public static ChannelAccount GetBotChannelAccount(this MicrosoftAppCredentials cred)
        {
            // An app ID "abc" yields an account id "28:abc". No name is set. A null cred throws
            // here.
            return new ChannelAccount("28:" + cred.MicrosoftAppId);
        }
    }
}
