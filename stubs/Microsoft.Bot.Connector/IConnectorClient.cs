// Stand-in for the Microsoft.Bot.Connector package (not served here): only the members Chime calls.
namespace Microsoft.Bot.Connector
{
    public interface IConnectorClient
    {
        Conversations Conversations { get; }
    }
}
