/*
 * Recognises the slash commands that bots send as plain message text and pulls out their
 * arguments. Each test trims the text first and treats null as no match, and IsNotSlashCommand
 * combines the three tests to tell ordinary text from a command.
 */
using System;
using System.Text.RegularExpressions;

namespace QueueBot.Teams
{
    /// <summary>
    /// The commands an external bot (or a queue's bot inactivity action) sends to Chime:
    /// "/agent" or "/route-to-agent" [skill tag], "/end", "/transfer-to-queue" queue ID.
    /// </summary>
    public static class BotSlashCommands
    {
        /// <summary>
        /// The match is anchored and case-insensitive: "/Agent  billing" gives the tag "billing",
        /// while "/agents" does not match at all.
        /// </summary>
        private static readonly Regex RouteToAgent = new Regex(@"^/(agent|route-to-agent)(\s+(?<tag>.+))?$", RegexOptions.IgnoreCase);
        private static readonly Regex TransferToQueue = new Regex(@"^/transfer-to-queue\s+(?<id>\d+)$", RegexOptions.IgnoreCase);

        public static bool IsRouteToAgent(this string command, out string skillTag)
        {
            var match = RouteToAgent.Match(command?.Trim() ?? string.Empty);
            skillTag = match.Success && match.Groups["tag"].Success ? match.Groups["tag"].Value.Trim() : null;
            return match.Success;
        }

        public static bool IsEndCommand(this string command)
        {
            return string.Equals(command?.Trim(), "/end", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsTransferToQueue(this string command, out int queueId)
        {
            var match = TransferToQueue.Match(command?.Trim() ?? string.Empty);
            // The queue ID is -1 when the text is not a transfer command.
            queueId = match.Success ? int.Parse(match.Groups["id"].Value) : -1;
            return match.Success;
        }

        public static bool IsNotSlashCommand(string command)
        {
            // Null text fails all three tests, so it counts as not a command.
            return !command.IsRouteToAgent(out _) && !command.IsEndCommand() && !command.IsTransferToQueue(out _);
        }
    }
}
