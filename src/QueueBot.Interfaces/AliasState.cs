/*
 * Connection states of an alias; Offline and Up are other names for SignedOut and SignedIn.
 */
namespace QueueBot.Interfaces
{
    public enum AliasState
    {
        Unknown = 0,
        SignedIn = 1,
        SignedOut = 2,
        Reconnecting = 3,
        Connecting = 4,
        Offline = SignedOut, Error = 5, Up = SignedIn
    }
}
