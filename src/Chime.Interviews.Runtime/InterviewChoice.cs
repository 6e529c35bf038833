using System;
using System.Linq;
using System.Reflection;
using Chime.Interviews.Data;
using log4net;

namespace Chime.Interviews.Runtime
{
    /// <summary>
    /// A button label plus its command text; the command is parsed into a result each time it is
    /// chosen.
    /// </summary>
    public class InterviewChoice
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public string Title { get; set; }
        public string Command { get; set; }
        public bool IsDefault { get; set; }

        public IInterviewResult GetResult()
        {
            return ParseCommandToResult(Command);
        }


        #region Constructors

        public InterviewChoice()
        {
        }

        private InterviewChoice(string title, string command)
        {
            Title = title;
            Command = command;
        }

        public static InterviewChoice RouteToQueue(string title, int queueId)
        {
            return new InterviewChoice(title, $"{Commands.GotoQueue} {queueId}");
        }

        public static InterviewChoice RouteToTag(string title, string tag)
        {
            return new InterviewChoice(title, $"{Commands.RouteWithTag} {tag}");
        }

        /// <summary>
        /// Encodes both values as "queueId:tag", which ParseCommandToResult splits at the colon.
        /// </summary>
        public static InterviewChoice QueueOrTag(string title, int queueId, string tag)
        {
            return new InterviewChoice(title, $"{Commands.QueueOrTag} {queueId}:{tag}");
}

        public static InterviewChoice StartOver(string title = "Start Over")
        {
            return new InterviewChoice(title, Commands.GotoRoot);
        }

        public static InterviewChoice Back(string title = "Back")
        {
            return new InterviewChoice(title, Commands.GoBack);
        }

        public static InterviewChoice Goto(string title, string id)
        {
            return new InterviewChoice(title, $"{Commands.GotoNode} {id}");
        }

        public static InterviewChoice Done(string title = "Done")
        {
            return new InterviewChoice(title, Commands.End);
        }

        public static InterviewChoice GotoBot(string title, string botId)
        {
            return new InterviewChoice(title, $"{Commands.InvokeBot} {botId}");
        }

        public static InterviewChoice OpenUrl(string title, string url)
        {
            return new InterviewChoice(title, $"{Commands.OpenUrl} {url}");
        }

        #endregion

        /// <summary>
        /// Exact matches are checked before prefix matches. Any text that matches nothing,
        /// including null or empty, becomes RepeatResult.
        /// </summary>
        public static IInterviewResult ParseCommandToResult(string command)
        {
            command = ((command != null) ? command.Trim() : string.Empty);

            Log.Debug("Command: " + command);

            if (string.Equals(command, Commands.End))
            {
                return new DoneResult();
            }

            if (string.Equals(command, Commands.GotoRoot))
            {
                return new GotoRootResult();
            }

            if (string.Equals(command, Commands.GoBack))
            {
                return new GoBackResult();
            }

            // Prefix match; Replace removes every occurrence of the prefix, not only the leading
            // one.
            if (command.StartsWith(Commands.GotoNode))
            {
                return new GotoNodeResult(command.Replace(Commands.GotoNode, string.Empty).Trim());
            }

            int queueId;
            // "/queueOrTag 5:x" also starts with "/queue"; the failed TryParse on "OrTag 5:x" is
            // what lets it reach the QueueOrTag branch below.
            if (command.StartsWith(Commands.GotoQueue) && int.TryParse(command.Replace(Commands.GotoQueue, string.Empty).Trim(), out queueId))
            {
                return new RouteToQueueResult(queueId);
            }

            if (command.StartsWith(Commands.InvokeBot))
            {
                return new RouteToBotResult(command.Replace(Commands.InvokeBot, string.Empty).Trim());
            }

            if (command.StartsWith(Commands.RouteWithTag))
            {
                return new RouteToTagResult(command.Replace(Commands.RouteWithTag, string.Empty).Trim());
            }

            if (command.StartsWith(Commands.QueueOrTag))
            {
                // Example: "/queueOrTag 7:billing" gives queue 7 and tag "billing". A tag
                // containing a colon yields three parts and ends as RepeatResult.
                string[] args = command.Replace(Commands.QueueOrTag, string.Empty).Trim().Split(':');
                if (args.Length == 2 && int.TryParse(args.First(), out int q))
                {
                    string tag = args.Last();
                    return new QueueOrTagResult(q, tag);
                }
            }

            // Same RepeatResult as unmatched text; the URL is not carried into the result.
            if (command.StartsWith(Commands.OpenUrl))
            {
                return new RepeatResult();
            }

            return new RepeatResult();
        }

        /// <summary>
        /// int.Parse throws FormatException for a non-numeric queue id, and an unlisted Type throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static InterviewChoice FromDef(InterviewChoiceDef def)
        {
            InterviewChoice choice;

            switch (def.Type)
            {
                case InterviewChoiceType.RouteToQueue:
                    choice = RouteToQueue(def.Title, int.Parse(def.Argument));
                    break;
                case InterviewChoiceType.StartOver:
                    choice = StartOver(def.Title);
                    break;
                case InterviewChoiceType.GoBack:
                    choice = Back(def.Title);
                    break;
                case InterviewChoiceType.GotoDialog:
                    choice = Goto(def.Title, def.Argument);
                    break;
                case InterviewChoiceType.GotoBot:
                    choice = GotoBot(def.Title, def.Argument);
                    break;
                case InterviewChoiceType.Done:
                    choice = Done(def.Title);
                    break;
                case InterviewChoiceType.RouteToTag:
                    choice = RouteToTag(def.Title, def.Argument);
                    break;
                case InterviewChoiceType.QueueOrTag:
                    // Unlike the parser, extra colons are not rejected here: only the first and
                    // last parts are used.
                    var args = def.Argument.Split(':');
                    choice = QueueOrTag(def.Title, int.Parse(args.First()), args.Last());
                    break;
                case InterviewChoiceType.OpenUrl:
                    choice = OpenUrl(def.Title, def.Argument);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            choice.IsDefault = def.IsDefault;

            return choice;
        }
        public static class Commands
        {
            public const string GotoQueue = "/queue";
            public const string GotoRoot = "/root";
            public const string GoBack = "/back";
            public const string GotoNode = "/goto";
            public const string End = "/done";
            public const string InvokeBot = "/bot";
            public const string RouteWithTag = "/routeToTag";
            public const string QueueOrTag = "/queueOrTag";
            public const string OpenUrl = "/openUrl";
        }
    }
}
