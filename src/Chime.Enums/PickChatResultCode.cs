namespace Chime.Enums
{
    /// <summary>
    /// The result of an agent picking (or being assigned) a chat.
    /// </summary>
    public enum PickChatResultCode
    {
        Success = 0,
        Failure = 1,
        AlreadyPicked = 2,
        AgentConnectFailed = 3,
        AgentNotInTeam = 4,
        InvalidAgentId = 5,
        NoEndpointsAvailable = 6,
        NotAlive = 7,
        NotConnected = 8,
        RuntimeException = 9,
        UnknownError = 10
    }
}
