using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Chime.Interviews.Data;
using DataLayer.Data;
using log4net;
using Newtonsoft.Json;
using InterviewNode = Chime.Interviews.Runtime.InterviewNode;

namespace Chime.Interviews.Runtime
{
    public class Interview
    {
        private static readonly log4net.ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private Stack<InterviewNode> History { get; set; } = new Stack<InterviewNode>();
        private Dictionary<string, InterviewNode> Nodes { get; set; } = new Dictionary<string, InterviewNode>();

        public InterviewNode Root { get; set; }
        public InterviewNode Current { get; set; }
        public int TimeoutSeconds { get; set; }
        public InterviewTimeoutAction TimeoutAction { get; set; }

        /// <summary>
        /// The root is registered like any other node, so adding it again later throws
        /// DuplicateNodeException.
        /// </summary>
        public Interview(InterviewNode root)
        {
            AddNode(root);
            Root = root;
            Current = root;
        }

        public void AddNode(InterviewNode node)
        {
            if (Nodes.ContainsKey(node.ID))
            {
                throw new DuplicateNodeException(node.ID);
            }

            Nodes[node.ID] = node;
        }

        /// <summary>
        /// Applies the chosen command to the navigation state. An unknown choice gives an empty
        /// command, which parses to RepeatResult with an empty title.
        /// </summary>
        public IInterviewResult Process(string choice)
        {
            InterviewChoice c = Current.GetChoice(choice);
            IInterviewResult result = InterviewChoice.ParseCommandToResult(c?.Command ?? string.Empty);
            result.Title = c?.Title ?? string.Empty;
            result.WasAutomatic = Current.ContinueAutomatically;

            Log.Debug(JsonConvert.SerializeObject(result));


            // Starting over forgets history, so Back from the root then repeats.
            if (result is GotoRootResult)
            {
                Current = Root;
                History.Clear();
            }
            else if (result is GoBackResult)
            {
                if (History.Count > 0)
                {
                    Current = History.Pop();
                }
                else
                {
                    result = new RepeatResult(); // If back pressed at queue in from bot, just repeat
                }
            }
            else if (result is GotoNodeResult g)
            {
                string id = g.NodeID;
                if (Nodes.TryGetValue(id, out InterviewNode node))
                {
                    // Only a successful goto pushes history; an unknown id leaves Current and
                    // History unchanged.
                    History.Push(Current);
                    Current = node;
                }
                else
                {
                    Log.Warn($"No interview node found with id \"{id}\"");
                    result = new RepeatResult();
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the "Choice" entry of a submitted value; a null dictionary or missing key gives an
        /// empty command.
        /// </summary>
        public static string GetCommand(Dictionary<string, string> value)
        {
            if (value != null && value.TryGetValue("Choice", out string s))
            {
                return s;
            }

            return string.Empty;
        }


        /// <summary>
        /// Returns null when the queue has no interview, no nodes, no node named by RootNode, or
        /// loading throws; each failure is logged. Several interviews for one queue make
        /// SingleOrDefault throw, so that case also returns null.
        /// </summary>
        public static Interview GetInterviewForQueueFromDB(int queueId)
        {
            try
            {
                using (var context = DataExtensions.GetContext())
                {
                    var dbInterview = context.Interviews.SingleOrDefault(i => i.QueueID == queueId);
                    if (dbInterview == null) return null;

                    var nodes = context.InterviewNodes.Where(n => n.InterviewID == dbInterview.InterviewID).ToList();
                    if (nodes.Count == 0)
                    {
                        Log.Error($"Interview for queue {queueId} has no nodes!");
                        return null;
                    }

                    if (nodes.All(n => n.Name != dbInterview.RootNode))
                    {
                        Log.Error($"Interview for queue {queueId} does not contain root node \"{dbInterview.RootNode}\". Nodes:\r\n" +
                            $"[{nodes.Aggregate(string.Empty, (s, node) => s + node.Name + ", ")}]");
                        return null;
                    }

                    // The root is removed because the constructor already added it; AddNode would
                    // otherwise throw DuplicateNodeException.
                    List<InterviewNode> runtimeNodes = nodes.Select(InterviewNode.FromDB).ToList();
                    InterviewNode root = runtimeNodes.Single(n => n.ID == dbInterview.RootNode);
                    runtimeNodes.Remove(root);

                    Interview runtimeInterview = new Interview(root);
                    foreach (InterviewNode node in runtimeNodes)
                    {
                        runtimeInterview.AddNode(node);
                    }

                    runtimeInterview.TimeoutSeconds = dbInterview.TimeoutSeconds;
                    // Plain cast; a stored number outside the enum is kept unchecked.
                    runtimeInterview.TimeoutAction = (InterviewTimeoutAction)dbInterview.TimeoutAction;

                    return runtimeInterview;
                }
            }
            catch (System.Exception ex)
            {
                Log.Error($"Exception loading interview for queue {queueId} in " + ex.TargetSite.Name, ex);
                return null;
            }

        }
    }
}
