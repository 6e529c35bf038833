namespace Chime.Enums
{
    /// <summary>
    /// Why a chat was deflected. Its name is stored in the seeker data under "DeflectionReason".
    /// </summary>
    public enum DeflectionReason
    {
        Deflected = 0,
        Conditionally_Deflected = 1,
        Bot = 2,
        BotResolvedQuestion = 3,
        Timeout = 4
    }
}
