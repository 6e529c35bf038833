using System;

namespace DataLayer.DTOs
{
    /// <summary>
    /// An indicator of when a bot can be expecting a message
    /// </summary>
    [Flags]
    public enum BotStage
    {
        /// <summary>
        /// The default stage: After the bot has started, and before the end of the session
        /// </summary>
        Default = 0,

        /// <summary>
        /// Before the bot (only) sends the welcome message
        /// </summary>
        BeforeWelcomeMessage = 1
    };

}
