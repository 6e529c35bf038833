namespace Chime.Enums
{
    /// <summary>
    /// Values of DashboardAgent.available beyond the ones DashboardAgentList sets
    /// (0 available, 2 not available, 3 no chats); the dashboard sorts agents by this value.
    /// </summary>
    public enum AgentState
    {
        Offline = 2,
        OnVacation = 3,
        PastMaxChats = 4
    }
}
