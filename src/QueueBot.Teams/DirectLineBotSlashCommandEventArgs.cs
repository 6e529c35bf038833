using System;

namespace QueueBot.Teams
{
    /// <summary>
    /// Event arguments for events from the Direct Line Bot's Slash Command feature.
    /// </summary>
    public class DirectLineBotSlashCommandEventArgs : EventArgs
    {
        /// <summary>
        /// The "command" that the ChimeBot sees, trimmed of surrounding whitespace.
        /// </summary>
        public string Command { get; }

        /// <param name="cmd">The slash command entered including the prefixed slash.</param>
        public DirectLineBotSlashCommandEventArgs(string cmd)
        {
            // A null command becomes empty, so Command is never null. Only whitespace is trimmed,
            // and the leading slash stays.
            Command = (cmd ?? string.Empty).Trim();
        }
    }
}
