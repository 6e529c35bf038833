namespace Chime.Enums
{
    /// <summary>
    /// The availability of an agent in a queue (EngineData.GetExpertAvailabilityInQueue).
    /// </summary>
    public enum ExpertAvailabilityStates
    {
        EXPERT_AVAILABLE = 0,
        EXPERT_NOT_AVAILABLE = 1,
        EXPERT_DISABLED = 2,
        EXPERT_DISABLED_AT_START = 3
    }
}
